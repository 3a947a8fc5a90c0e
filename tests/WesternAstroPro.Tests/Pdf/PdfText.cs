/*
 * Reads a written PDF back for the PDF tests: the text of each page through pdftotext -layout
 * (poppler-utils, installed by .ci/run).
 */
using System.Diagnostics;
using System.Text;

namespace WesternAstroPro.Tests.Pdf;

internal static class PdfText
{
    /// <summary>各ページの文字列（ページ順）。</summary>
    public static string[] Pages(string pdfPath)
    {
        var start = new ProcessStartInfo("pdftotext", ["-layout", "-enc", "UTF-8", pdfPath, "-"])
        {
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using var process = Process.Start(start)!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        // pdftotext ends every page with a form feed.
        return text.Split('\f')[..^1];
    }

    /// <summary>
    /// 書き出された PDF の全文。The file must sit in the folder asked for and have the page count
    /// the exporter reported; pages are joined with form feeds.
    /// </summary>
    public static string Read(string folder, string path, int reportedPages)
    {
        Assert.Equal(folder, Path.GetDirectoryName(path));
        var pages = Pages(path);
        Assert.Equal(reportedPages, pages.Length);
        return string.Join("\f", pages);
    }
}
