/*
 * One design theme the practitioner can pick for PDF reports: its id and the label shown.
 */
namespace FortuneKit.Application.Operations;

/// <summary>帳票デザインテーマの選択肢。</summary>
public sealed record ReportDesignThemeInfo(string Id, string DisplayName);
