/*
 * Contract for polishing a reading text, and its result: the polished text, whether the local
 * model wrote it, a mode line the shell shows as status, and notes on how it was made.
 */
namespace FortuneKit.LocalAi;

/// <summary>鑑定文の仕上げ結果。</summary>
public sealed record PolishResult(string Text, bool UsedLocalModel, string Mode, IReadOnlyList<string> Notes);

/// <summary>鑑定文を読みやすく整える。</summary>
public interface ILocalTextPolisher
{
    Task<PolishResult> PolishAsync(string text, CancellationToken cancellationToken = default);
}
