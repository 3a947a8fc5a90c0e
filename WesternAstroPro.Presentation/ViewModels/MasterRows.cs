/*
 * Rows of the master-data and glossary tables (MasterCatalog): a master row's group, label,
 * meaning and note, and a glossary term with its explanation.
 */
namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>マスタ一覧の一行（区分・名称・意味・補足）。</summary>
public sealed record MasterRow(string Group, string Label, string Value, string Note);

/// <summary>用語辞典の一項目（用語・説明）。</summary>
public sealed record GlossaryEntry(string Label, string Value);
