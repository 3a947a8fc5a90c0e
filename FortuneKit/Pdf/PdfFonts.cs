/*
 * Registers the bundled font files under one family name for the PDF pages. Each file is
 * registered once per process, whichever thread asks first; files that do not exist are skipped,
 * and text in a family with no registered file is drawn with an installed Japanese font.
 */
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

/// <summary>帳票フォントの登録。</summary>
public static class PdfFonts
{
    private static readonly HashSet<string> Registered = [];

    public static void EnsureRegistered(string familyName, string directory, string[] fileNames)
    {
        lock (Registered)
        {
            foreach (var name in fileNames)
            {
                var path = Path.GetFullPath(Path.Combine(directory, name));
                if (Registered.Contains(familyName + "|" + path) || !File.Exists(path)) continue;
                using (var stream = File.OpenRead(path)) FontRegistry.Register(familyName, stream);
                Registered.Add(familyName + "|" + path);
            }
        }
    }
}
