/*
 * Counts the pages of a finished PDF file by its page objects (/Type /Page, not /Pages). The
 * files it reads are the ones the exporters write, whose page dictionaries are plain text.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace FortuneKit.Pdf;

/// <summary>PDF のページ数を数える。</summary>
public static partial class PdfPageCounter
{
    public static int Count(string pdfPath) => PageObject().Count(Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath)));

    [GeneratedRegex(@"/Type\s*/Page(?![a-zA-Z])")]
    private static partial Regex PageObject();
}
