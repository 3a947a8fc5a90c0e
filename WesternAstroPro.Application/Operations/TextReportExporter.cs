/*
 * Offers plain text or RTF output and one Export call for text reports. TextReportExporter writes
 * the heading (customer, theme, rule set, date, brand), the summary lines grouped as the request
 * carries them, the reading text and the practitioner's disclaimer: as UTF-8 text with CRLF line
 * ends, or as RTF with the Japanese text in \u escapes and the headings in bold.
 */
using System.Text;
using FortuneKit.Pdf;

namespace WesternAstroPro.Application.Operations;

public enum TextReportFormat
{
    PlainText,
    Rtf,
}

public interface ITextReportExporter
{
    TextReportExportResult Export(TextReportExportRequest request);
}

/// <summary>鑑定書をテキスト（.txt）または Word で開ける RTF（.rtf）で保存する。</summary>
public sealed class TextReportExporter : ITextReportExporter
{
    public TextReportExportResult Export(TextReportExportRequest request)
    {
        var profile = request.Profile ?? WesternAstroBranding.DefaultProfile;
        var signature = string.Join("　", new[] { profile.Brand, profile.PractitionerName }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var lines = new List<(string Text, bool Heading)>
        {
            ($"{request.CustomerName} 様　鑑定書（{request.Theme}）", true),
            ($"流派：{request.RuleSetName}", false),
            ($"作成日：{DateTime.Now:yyyy年M月d日}", false),
            ($"鑑定：{signature}", false),
            ("", false),
        };
        foreach (var group in request.Lines.GroupBy(l => l.Group))
        {
            lines.Add(($"■{group.Key}", true));
            lines.AddRange(group.Select(l => ($"・{l.Label}：{l.Value}" + (string.IsNullOrWhiteSpace(l.Note) ? "" : $"（{l.Note}）"), false)));
            lines.Add(("", false));
        }
        lines.AddRange(request.ReadingText.ReplaceLineEndings("\n").Split('\n').Select(t => (t, t.StartsWith('【'))));
        lines.Add(("", false));
        lines.AddRange(profile.Disclaimer.ReplaceLineEndings("\n").Split('\n').Select(t => (t, false)));

        var rtf = request.Format == TextReportFormat.Rtf;
        var path = Path.Combine(request.OutputDirectory,
            PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_鑑定書{(rtf ? ".rtf" : ".txt")}"));
        try
        {
            Directory.CreateDirectory(request.OutputDirectory);
            if (rtf)
            {
                File.WriteAllText(path, ToRtf(lines), Encoding.ASCII);
            }
            else
            {
                File.WriteAllText(path, string.Concat(lines.Select(l => l.Text + "\r\n")), new UTF8Encoding(true));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TextReportExportResult("", 0, $"鑑定書を保存できませんでした: {ex.Message}");
        }

        return new TextReportExportResult(path, new FileInfo(path).Length, $"鑑定書（{(rtf ? "RTF" : "テキスト")}）を作成しました。");
    }

    private static string ToRtf(IEnumerable<(string Text, bool Heading)> lines)
    {
        var sb = new StringBuilder(@"{\rtf1\ansi\ansicpg932\deff0{\fonttbl{\f0\fnil\fcharset128 MS Mincho;}}\f0\fs22" + "\r\n");
        foreach (var (text, heading) in lines)
        {
            sb.Append(heading ? @"\b " : "");
            // RTF takes ASCII only: backslash and braces are escaped, and any other character is
            // written as its UTF-16 unit, signed, with '?' for readers without Unicode.
            foreach (var c in text)
            {
                sb.Append(c switch { '\\' or '{' or '}' => "\\" + c, < (char)0x80 => c.ToString(), _ => $"\\u{(short)c}?" });
            }
            sb.Append(heading ? @"\b0\par" : @"\par").Append("\r\n");
        }

        return sb.Append('}').ToString();
    }
}
