/*
 * The non-PDF export jobs as App.xaml.cs runs them: the text report as plain text and as RTF, and
 * the .ics calendar of the appointments in a date range; plus what both report when they cannot
 * write.
 */
using System.Text.RegularExpressions;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using WesternAstroPro.Application.Operations;

namespace WesternAstroPro.Tests.Application;

/// <summary>
/// The tests run TextReportExporter and IcsExporter against the temporary folder of a Readings,
/// which is deleted on dispose, and read the written files back for exact comparison. The text
/// report is checked in both formats against one expected string, because RtfText strips the RTF
/// back to the same plain lines. The calendar test covers the date range, event order, conversion
/// to UTC and text escaping. The last test points both exporters at a path that is a file, and they
/// must return an empty path and a reason.
/// </summary>
public class ExportTests
{
    /// <summary>
    /// The Moon row has an empty fourth field, and the expected report shows that no parenthesised
    /// detail is written for it.
    /// </summary>
    private static readonly ReadingLineDto[] Lines =
    [
        new("天体", "太陽", "双子座 23°54′", "第10ハウス"),
        new("天体", "月", "牡牛座 15°26′", ""),
        new("アスペクト", "太陽-土星", "クインカンクス", "オーブ 1.2°"),
    ];

    /// <summary>
    /// The braces check that RTF-special characters come back unchanged once RtfText unescapes \{
    /// and \}.
    /// </summary>
    private const string Reading = "【総論（総合鑑定）】\n好奇心{旺盛}な方です。\n\n【鑑定にあたって】\n傾向の整理です。";

    [Fact]
    public void Text_report_reads_back_as_text_and_as_rtf()
    {
        using var app = new Readings();
        var exporter = new TextReportExporter();
        var profile = new PractitionerProfile("星野 はるか", "星読みサロン", "・断定ではありません。", "#000000");
        foreach (var format in new[] { TextReportFormat.PlainText, TextReportFormat.Rtf })
        {
            var result = exporter.Export(new TextReportExportRequest("サンプル 太郎", "総合鑑定", "標準（トロピカル・プラシダス）", Reading, Lines, app.Folder, format, profile));

            Assert.Equal(format == TextReportFormat.Rtf ? ".rtf" : ".txt", Path.GetExtension(result.OutputPath));
            // BytesWritten must equal the size of the file on disk, counted after encoding.
            Assert.Equal(new FileInfo(result.OutputPath).Length, result.BytesWritten);
            var raw = File.ReadAllText(result.OutputPath);
            var text = format == TextReportFormat.Rtf ? RtfText(raw) : raw;
            // The date line uses the local date in yyyy年M月d日 with no zero padding, for example
            // 2025年3月9日.
            var expected = string.Join("\n",
                "サンプル 太郎 様　鑑定書（総合鑑定）",
                "流派：標準（トロピカル・プラシダス）",
                $"作成日：{DateTime.Now:yyyy年M月d日}",
                "鑑定：星読みサロン　星野 はるか",
                "",
                "■天体",
                "・太陽：双子座 23°54′（第10ハウス）",
                "・月：牡牛座 15°26′",
                "",
                "■アスペクト",
                "・太陽-土星：クインカンクス（オーブ 1.2°）",
                "",
                "【総論（総合鑑定）】",
                "好奇心{旺盛}な方です。",
                "",
                "【鑑定にあたって】",
                "傾向の整理です。",
                "",
                "・断定ではありません。",
                "");
            // Both formats are compared with every line ending turned into \n.
            Assert.Equal(expected, text.ReplaceLineEndings("\n"));
        }

        // Each format wrote exactly one file, so the folder holds a single .rtf.
        var rtf = File.ReadAllText(Directory.GetFiles(app.Folder, "*.rtf").Single());
        Assert.StartsWith(@"{\rtf1\ansi", rtf);
        Assert.Contains(@"\b \u12304?\u32207?", rtf);
        // Every character in the file is ASCII, so non-ASCII text appears only as escapes.
        Assert.All(rtf, c => Assert.True(c < 0x80));
    }

    [Fact]
    public void Ics_holds_the_appointments_inside_the_range()
    {
        using var app = new Readings();
        // 18:00 in Japan is 09:00 UT, the same calendar day wherever the test machine is.
        var appointments = new AppointmentDto[]
        {
            new("A2", "佐藤 花子", new DateTimeOffset(2025, 3, 12, 18, 0, 0, TimeSpan.FromHours(9)), 8000, "恋愛", "予約", "初回; 30分延長可"),
            new("A1", "山田 太郎", new DateTimeOffset(2025, 3, 10, 18, 0, 0, TimeSpan.FromHours(9)), 5000, "仕事", "予約", ""),
            new("A3", "鈴木 一郎", new DateTimeOffset(2025, 3, 17, 18, 0, 0, TimeSpan.FromHours(9)), 5000, "総合", "予約", ""),
        };

        // The range starts on 10 March and runs 7 days, so A1 (10th) and A2 (12th) are exported
        // and A3 (17th) is not.
        var result = new IcsExporter().Export(new IcsExportRequest(appointments, new DateOnly(2025, 3, 10), 7, app.Folder));

        Assert.Equal(2, result.EventCount);
        var ics = File.ReadAllText(result.OutputPath);
        Assert.StartsWith("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n", ics);
        Assert.EndsWith("END:VCALENDAR\r\n", ics);
        // A1 comes before A2 even though the array lists A2 first.
        Assert.Equal(["UID:A1@westernastropro", "UID:A2@westernastropro"], Regex.Matches(ics, "UID:[^\r]*").Select(m => m.Value));
        // An appointment at 18:00 +09:00 becomes 09:00Z and ends one hour later, and an empty memo
        // writes no DESCRIPTION line.
        Assert.Contains("DTSTART:20250310T090000Z\r\nDTEND:20250310T100000Z\r\nSUMMARY:山田 太郎 仕事\r\nEND:VEVENT", ics);
        // The semicolon in the memo is escaped as \; in the iCalendar text value.
        Assert.Contains("SUMMARY:佐藤 花子 恋愛\r\nDESCRIPTION:初回\\; 30分延長可\r\n", ics);
        Assert.Contains("2 件", result.Message);
    }

    [Fact]
    public void Exports_that_cannot_write_give_an_empty_path_and_say_why()
    {
        using var app = new Readings();
        var blocked = Path.Combine(app.Folder, "not-a-folder");
        // A file now sits where the output folder should be.
        File.WriteAllText(blocked, "");

        var text = new TextReportExporter().Export(new TextReportExportRequest("名", "総合", "標準", "本文", [], blocked, TextReportFormat.PlainText));
        var ics = new IcsExporter().Export(new IcsExportRequest([], new DateOnly(2025, 1, 1), 30, blocked));

        // A failed export returns an empty path with zero counts.
        Assert.Equal(("", 0L), (text.OutputPath, text.BytesWritten));
        Assert.StartsWith("鑑定書を保存できませんでした", text.Message);
        Assert.Equal(("", 0), (ics.OutputPath, ics.EventCount));
        Assert.StartsWith("カレンダーファイルを保存できませんでした", ics.Message);
    }

    /// <summary>The text of an RTF file: \uN? escapes decoded, \par as line ends, other control words and groups dropped.</summary>
    private static string RtfText(string rtf)
    {
        // Everything up to the first "}}" is treated as the header, and the file's final closing
        // brace is dropped.
        var body = rtf[(rtf.IndexOf("}}", StringComparison.Ordinal) + 2)..^1];
        // short.Parse, then a cast to char, turns negative RTF values into high code units; for
        // example -1 becomes U+FFFF.
        body = Regex.Replace(body, @"\\u(-?\d+)\?", m => ((char)short.Parse(m.Groups[1].Value)).ToString());
        // This runs before the next step, which deletes the CRLFs that \par needs to match.
        body = Regex.Replace(body, @"\\par\r\n", "\n");
        // This drops control words with an optional number and a trailing space, such as "\b ",
        // along with the raw CRLFs.
        body = Regex.Replace(body, @"\\[a-z]+\d* ?|\r\n", "");
        // Unescaping runs last so that a backslash freed here is never taken as the start of a
        // control word.
        return Regex.Replace(body, @"\\([\\{}])", "$1");
    }
}
