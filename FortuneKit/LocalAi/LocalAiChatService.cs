/*
 * Answers the AI assistant's questions through the llama-server host. With no AI on this PC the
 * fixed guidance text is the answer; an error while asking is reported in the answer.
 */
namespace FortuneKit.LocalAi;

/// <summary>ローカルAIによるアシスタント回答（使えないときは案内文）。</summary>
public sealed class LocalAiChatService(LlamaServerHost host, string unavailableGuidance) : ILocalAiChat
{
    public async Task<string> AskAsync(string systemPrompt, string question, CancellationToken cancellationToken = default)
    {
        if (!host.IsAvailable()) return unavailableGuidance;
        try
        {
            var answer = await host.ChatAsync(systemPrompt, question, cancellationToken);
            return answer.Length > 0 ? answer : unavailableGuidance;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return $"AIの回答中にエラーが起きました（{ex.Message}）。";
        }
    }
}
