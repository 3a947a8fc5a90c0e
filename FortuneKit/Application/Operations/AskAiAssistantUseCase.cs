/*
 * Use case behind the shell's assistant chat: the shell builds the system prompt for the question
 * (guide, glossary and current chart), and the registered chat answers it.
 */
using FortuneKit.LocalAi;

namespace FortuneKit.Application.Operations;

/// <summary>AIアシスタントへの質問。</summary>
public sealed class AskAiAssistantUseCase(ILocalAiChat chat)
{
    public Task<string> ExecuteAsync(string systemPrompt, string question, CancellationToken cancellationToken = default) =>
        chat.AskAsync(systemPrompt, question.Trim(), cancellationToken);
}
