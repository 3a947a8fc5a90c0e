
namespace WesternAstroPro.Presentation.Models;

/// <summary>
/// ルールセット選択肢。<see cref="UserRuleSet"/>
/// よりもUI的な状態を含む。
/// </summary>
/// <param name="RuleSetId">対象のルールセットID。</param>
/// <param name="DisplayName">対象のルールセット名。</param>
/// <param name="Description">対象のルールセットメモ。</param>
/// <param name="Editable">編集可能かどうか。</param>
public sealed record RuleSetViewItem(string RuleSetId, string DisplayName, string Description, bool Editable);
/// <summary>
/// 鑑定対象情報。
/// </summary>
/// <param name="DisplayName">対象の名前。</param>
/// <param name="When">対象の日時。</param>
/// <param name="Detail">対象の詳細。</param>
public sealed record CustomerAlert(string DisplayName, string When, string Detail);
/// <summary>
/// 鑑定の履歴情報。
/// </summary>
public sealed record ReadingHistoryRow(string When, string Theme, string RuleSet);
/// <summary>
/// ルールセット比較情報。
/// </summary>
public sealed record RuleSetComparisonRow(string DisplayName, string Sun, string Moon, string Asc, string HouseSystem, string AspectProfile, string DifferenceMemo);
/// <summary>
/// グループ対象情報。
/// </summary>
public sealed record GroupPairRow(string NameA, string NameB, int Score, string? Label);
/// <summary>
/// バッチ鑑定情報。
/// </summary>
public sealed record BatchReadingRow(string DisplayName, string? Sun, string? Moon, string? Asc, string? Error);
