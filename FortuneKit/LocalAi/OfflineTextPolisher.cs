/*
 * Polishes a reading text without AI. It changes layout only: line ends become \n, spaces at the
 * end of lines and of the text go, and runs of blank lines shrink to one. Words, 【】 headings and
 * order stay. The trailer is appended as its own paragraph unless the text already holds it.
 */
using System.Text.RegularExpressions;

namespace FortuneKit.LocalAi;

/// <summary>AIを使わない鑑定文の整形（末尾に注意書きを添える）。</summary>
public sealed class OfflineTextPolisher(string trailer) : ILocalTextPolisher
{
    public Task<PolishResult> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        var body = Regex.Replace(text.Replace("\r\n", "\n").Replace('\r', '\n'), @"[ \t\u3000]+(?=\n|$)", "");
        body = Regex.Replace(body.Trim('\n'), @"\n{3,}", "\n\n");
        if (!body.Contains(trailer, StringComparison.Ordinal)) body = body.Length == 0 ? trailer : body + "\n\n" + trailer;
        return Task.FromResult(new PolishResult(body, false, "オフライン整形で仕上げました（AI未使用）。", ["AIを使わずに改行と空白だけを整えました。"]));
    }
}
