/*
 * Use case behind the shell's social-post command: drafts a post from the shell's topic summary,
 * hashtag seeds and forbidden terms. With no topic (no reading yet) it returns an empty draft and
 * says so.
 */
using FortuneKit.LocalAi;

namespace FortuneKit.Application.Operations;

/// <summary>SNS投稿下書きの作成。</summary>
public sealed class GenerateSocialPostUseCase(ISocialPostGenerator generator)
{
    public Task<SocialPostDraft> ExecuteAsync(string? topicSummary, IReadOnlyList<string> hashtagSeeds,
        IReadOnlyList<string>? forbiddenTerms, CancellationToken cancellationToken = default) =>
        string.IsNullOrWhiteSpace(topicSummary)
            ? Task.FromResult(new SocialPostDraft("", "投稿の元になる鑑定がありません。先に鑑定を実行してください。"))
            : generator.GenerateAsync(topicSummary, hashtagSeeds, forbiddenTerms, cancellationToken);
}
