/*
 * Drafts a social-media post with the local model. The topic summary goes to the llama-server
 * host with forbidden terms already masked; the answer is masked again (the model may repeat a
 * name) and gets the hashtags it lacks. When the AI is unavailable, fails or answers nothing, the
 * offline composer writes the draft.
 */
namespace FortuneKit.LocalAi;

/// <summary>ローカルAIでSNS投稿の下書きを作る（使えないときはテンプレート）。</summary>
public sealed class LlamaServerSocialPostGenerator(LlamaServerHost host, OfflineSocialPostComposer composer) : ISocialPostGenerator
{
    private const string SystemPrompt =
        "あなたは占い師のSNS投稿を手伝う日本語の編集者です。渡された鑑定の要点から、一般の読者に向けた短い投稿文（140字程度、敬体）を1つ書いてください。" +
        "相談者の氏名や個人を特定できる情報は書かないこと。新しい運勢の予言・断定・誇張はしないこと。前置きやハッシュタグは付けず、投稿文の本文のみを出力すること。";

    public async Task<SocialPostDraft> GenerateAsync(string topicSummary, IReadOnlyList<string> hashtagSeeds,
        IReadOnlyList<string>? forbiddenTerms, CancellationToken cancellationToken = default)
    {
        if (!host.IsAvailable()) return composer.Compose(topicSummary, hashtagSeeds, forbiddenTerms);
        try
        {
            var body = await host.ChatAsync(SystemPrompt, OfflineSocialPostComposer.Mask(topicSummary, forbiddenTerms), cancellationToken);
            if (body.Length > 0)
                return new SocialPostDraft(
                    OfflineSocialPostComposer.WithHashtags(OfflineSocialPostComposer.Mask(body, forbiddenTerms), hashtagSeeds),
                    "ローカルAIで下書きを作成しました。");
            return composer.Compose(topicSummary, hashtagSeeds, forbiddenTerms);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return composer.Compose(topicSummary, hashtagSeeds, forbiddenTerms) with
            {
                Status = $"ローカルAIでエラーが起きたため、テンプレートで下書きを作成しました（{ex.Message}）。",
            };
        }
    }
}
