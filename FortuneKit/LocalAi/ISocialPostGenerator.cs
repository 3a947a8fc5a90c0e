/*
 * Contract for drafting a social-media post from a reading's topic summary, and the draft: its
 * text and a status line for the shell. Forbidden terms (client names) must not reach the draft.
 */
namespace FortuneKit.LocalAi;

/// <summary>SNS投稿の下書き。</summary>
public sealed record SocialPostDraft(string Text, string Status);

/// <summary>鑑定の要点からSNS投稿の下書きを作る。</summary>
public interface ISocialPostGenerator
{
    Task<SocialPostDraft> GenerateAsync(string topicSummary, IReadOnlyList<string> hashtagSeeds,
        IReadOnlyList<string>? forbiddenTerms, CancellationToken cancellationToken = default);
}
