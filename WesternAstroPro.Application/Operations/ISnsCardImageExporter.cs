/*
 * Sets out card templates, color themes and sizes, plus an exporter that takes one request type.
 * Export gives a single card result, while ExportWeek gives a read-only list of results.
 */
using System.Collections.Generic;

namespace WesternAstroPro.Application.Operations;

/// <summary>
/// Values start at 1, so the default value 0 names no template.
/// </summary>
public enum SnsCardTemplateKind
{
    MoonToday = 1,
    MonthlyTransits = 2,
    ZodiacIntro = 3,
}

/// <summary>
/// White is 0, so a default value selects the white theme.
/// </summary>
public enum SnsCardColorThemeKind
{
    /// <summary>白ベース。</summary>
    White = 0,

    /// <summary>濃紺ベース。</summary>
    Navy = 1,

    /// <summary>生成り金。</summary>
    Kinari = 2,
}

/// <summary>
/// Square is 0, so a default value selects the square size.
/// </summary>
public enum SnsCardSizeKind
{
    /// <summary>正方形。</summary>
    Square = 0,

    /// <summary>縦長。</summary>
    Portrait = 1,
}

public interface ISnsCardImageExporter
{
    SnsCardExportResult Export(SnsCardExportRequest request);
    IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request);
}
