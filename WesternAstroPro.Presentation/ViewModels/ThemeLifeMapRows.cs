/*
 * Rows of the theme life map: a year-range choice, one cell per theme and year (movement level,
 * symbol and reason), and one row per theme. A row is "all normal" when every year in range is at
 * the normal level, the same test ThemeScoreCalculator.IsAllNormal makes.
 */
using WesternAstroPro.Application.Operations;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>ライフマップの年範囲の選択肢。</summary>
public sealed record ThemeLifeMapRangeOption(ThemeLifeMapRangeMode Mode, string Label);

/// <summary>ライフマップのセル（テーマ・年・年齢・動きのレベルと記号・根拠文）。</summary>
public sealed record ThemeLifeMapCell(ThemeKind Theme, string ThemeLabel, int Year, int Age, int Level, string Symbol, string ReasonText);

/// <summary>ライフマップのテーマ行。</summary>
public sealed record ThemeLifeMapRow(ThemeKind Theme, string ThemeLabel, IReadOnlyList<ThemeLifeMapCell> Cells)
{
    public bool IsAllNormalInRange => Cells.Count > 0 && Cells.All(c => c.Level == ThemeScoreCalculator.LevelNormal);
}
