/*
 * Drafts a social-media post without AI: a fixed opening, one line per part of the topic summary
 * (parts are separated by ／), a fixed closing and the hashtags. Every forbidden term is masked
 * with 〇〇, whole and by its space-separated parts, so a client's family and given names are
 * both hidden.
 */
namespace FortuneKit.LocalAi;

/// <summary>AIを使わないSNS投稿下書き（相談者名は伏せる）。</summary>
public sealed class OfflineSocialPostComposer
{
    public SocialPostDraft Compose(string topicSummary, IReadOnlyList<string> hashtagSeeds, IReadOnlyList<string>? forbiddenTerms)
    {
        var parts = topicSummary.Split('／', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var body = "今日の星読みメモ\n" + string.Concat(parts.Select(p => "・" + p + "\n"))
            + "ホロスコープには、その人らしさを知るヒントがたくさん詰まっています。気になる方はお気軽にご相談ください。";
        return new SocialPostDraft(WithHashtags(Mask(body, forbiddenTerms), hashtagSeeds),
            "テンプレートで下書きを作成しました（AI未使用）。");
    }

    internal static string Mask(string text, IReadOnlyList<string>? forbiddenTerms)
    {
        var terms = (forbiddenTerms ?? [])
            .SelectMany(t => t.Split([' ', '\u3000'], StringSplitOptions.RemoveEmptyEntries).Prepend(t.Trim()))
            .Where(t => t.Length > 0).Distinct().OrderByDescending(t => t.Length);
        foreach (var term in terms) text = text.Replace(term, "〇〇", StringComparison.Ordinal);
        return text;
    }

    internal static string WithHashtags(string body, IReadOnlyList<string> hashtagSeeds)
    {
        var tags = hashtagSeeds.Select(s => "#" + string.Concat(s.TrimStart('#').Where(c => !char.IsWhiteSpace(c))))
            .Where(t => t.Length > 1 && !body.Contains(t, StringComparison.Ordinal)).ToList();
        return tags.Count == 0 ? body.TrimEnd() : body.TrimEnd() + "\n\n" + string.Join(" ", tags);
    }
}
