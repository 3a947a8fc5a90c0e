/*
 * Polishes a reading text with the local model: the system prompt and the text go to the
 * llama-server host, and the model's answer is the result. When the AI is unavailable, fails or
 * answers nothing, the offline polisher answers instead, with the reason in its notes.
 */
namespace FortuneKit.LocalAi;

/// <summary>ローカルAIで鑑定文を整える（使えないときはオフライン整形）。</summary>
public sealed class LlamaServerTextPolisher(LlamaServerHost host, string systemPrompt, OfflineTextPolisher fallback) : ILocalTextPolisher
{
    public async Task<PolishResult> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        if (!host.IsAvailable())
            return await FallbackAsync(text, "ローカルAIが無効か、モデルまたは llama-server が見つかりません。", cancellationToken);
        try
        {
            var polished = await host.ChatAsync(systemPrompt, text, cancellationToken);
            if (polished.Length > 0)
                return new PolishResult(polished, true, "ローカルAIで鑑定文を整えました。", [$"モデル: {Path.GetFileName(host.ModelPath)}"]);
            return await FallbackAsync(text, "ローカルAIの応答が空でした。", cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return await FallbackAsync(text, $"ローカルAIでエラーが起きました: {ex.Message}", cancellationToken);
        }
    }

    private async Task<PolishResult> FallbackAsync(string text, string reason, CancellationToken cancellationToken)
    {
        var result = await fallback.PolishAsync(text, cancellationToken);
        return result with { Notes = [reason, .. result.Notes] };
    }
}
