/*
 * Contract for the AI assistant's chat: one question with the system prompt the shell built for
 * it, one answer text.
 */
namespace FortuneKit.LocalAi;

/// <summary>AIアシスタントへの質問と回答。</summary>
public interface ILocalAiChat
{
    Task<string> AskAsync(string systemPrompt, string question, CancellationToken cancellationToken = default);
}
