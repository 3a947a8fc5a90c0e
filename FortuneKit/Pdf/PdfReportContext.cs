/*
 * What every page of a report shares: the practitioner profile (brand, name, disclaimer), the
 * trial flag, the font family the page text uses, the design theme with its palette, and the two
 * trial texts: the watermark drawn over each page and the prefix put before the footer, both only
 * when IsTrial is set.
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.Pdf;

/// <summary>帳票共通の描画条件（プロフィール・体験版・フォント・デザインテーマ）。</summary>
public sealed class PdfReportContext(PractitionerProfile profile, bool isTrial, string fontFamilyName, ReportDesignTheme designTheme, string trialWatermark, string trialFooter)
{
    public PractitionerProfile Profile { get; } = profile;
    public bool IsTrial { get; } = isTrial;
    public string FontFamilyName { get; } = fontFamilyName;
    public ReportDesignTheme DesignTheme { get; } = designTheme;
    /// <summary>体験版で各ページに重ねる透かし文字。</summary>
    public string TrialWatermark { get; } = trialWatermark;
    /// <summary>体験版でフッターの先頭に付ける文字。</summary>
    public string TrialFooter { get; } = trialFooter;
    public PdfPalette Palette => DesignTheme.Palette;
    public bool PremiumInnerPages => DesignTheme.PremiumInnerPages;
}
