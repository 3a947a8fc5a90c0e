/*
 * One row of a reading's summary table. Group names the table the row belongs to (the PDF
 * exporters pick rows by group), Label and Value are the two main cells, Note an optional remark.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定結果の一行（グループ・項目・値・備考）。</summary>
public sealed record ReadingLineDto(string Group, string Label, string Value, string Note);
