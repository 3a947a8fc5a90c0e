/*
 * Use case behind the shell's polish command: hands the reading text to the registered polisher
 * (local AI, or the offline polisher) and returns its result, whose Mode the shell shows.
 */
using FortuneKit.LocalAi;

namespace FortuneKit.Application.Operations;

/// <summary>鑑定文の仕上げ（AI整形／オフライン整形）。</summary>
public sealed class PolishReadingTextUseCase(ILocalTextPolisher polisher)
{
    public Task<PolishResult> ExecuteAsync(string text, CancellationToken cancellationToken = default) =>
        polisher.PolishAsync(text, cancellationToken);
}
