/*
 * Builds a mail reading's draft from a reading text. The loose theme text a practitioner types
 * resolves to one of five mail categories (general, love, career, money, health), each with the
 * theme the reading is generated for. Build splits the reading at its 【…】 headings, puts the
 * sections the category cares about first (the theme's own section, the overview, then the
 * category's key placements, then the rest in reading order), leaves out the closing notes that
 * the mail template's disclaimer replaces, and takes sections until the draft reaches 90% of the
 * target length without passing 110%. A section that would pass the upper bound is cut after its
 * last whole sentence that fits. Characters are counted without line breaks.
 */
using FortuneKit.Pdf;

namespace WesternAstroPro.Application.Operations;

/// <summary>メール鑑定の下書き（目標文字数に合わせて鑑定文から章を選ぶ）。</summary>
public static class MailDraftBuilder
{
    public sealed record MailCategory(string Id, string Label, string ReadingTheme);

    public sealed record MailDraft(string Text, int CharCount, int LowerBound, int UpperBound, int TargetChars, IReadOnlyList<string> UsedHeadings);

    /// <summary>The first row whose aliases the text contains wins; general is the fallback.</summary>
    private static readonly (MailCategory Category, string[] Aliases, string[] Focus)[] Categories =
    [
        (new("love", "恋愛・結婚", "恋愛・結婚"), ["love", "marriage", "恋愛", "結婚", "相性", "パートナー"], ["テーマ別", "総論", "月サイン", "ASC", "太陽サイン"]),
        (new("career", "仕事・転職", "仕事・転職"), ["career", "work", "job", "仕事", "転職", "キャリア"], ["テーマ別", "総論", "太陽サイン", "ハウスの強調", "天体の配置"]),
        (new("money", "金運", "金運"), ["money", "wealth", "金運", "お金", "収入"], ["テーマ別", "総論", "ハウスの強調", "太陽サイン"]),
        (new("health", "健康", "健康"), ["health", "健康", "体調"], ["テーマ別", "総論", "四元素", "月サイン", "太陽サイン"]),
        (new("general", "総合運", "総合鑑定"), ["general", "総合"], ["総論", "太陽サイン", "月サイン", "ASC", "テーマ別"]),
    ];

    /// <summary>The sections Build leaves out: the reading's own closing notes.</summary>
    private const string ClosingHeading = "鑑定にあたって";

    public static MailCategory ResolveCategoryFromLoose(string? themeText)
    {
        var text = (themeText ?? "").Trim().ToLowerInvariant();
        return Categories.FirstOrDefault(c => c.Aliases.Any(text.Contains)).Category ?? Categories[^1].Category;
    }

    public static MailDraft Build(string reading, string categoryId, int targetChars)
    {
        var lower = (int)Math.Round(targetChars * 0.9);
        var upper = (int)Math.Round(targetChars * 1.1);
        var focus = Categories.FirstOrDefault(c => c.Category.Id == categoryId).Focus ?? Categories[^1].Focus;
        var sections = PdfReportComponents.SplitReadingTextOrdered(reading)
            .Where(s => s.Title.Length > 0 && !s.Title.Contains(ClosingHeading, StringComparison.Ordinal))
            .Select((s, index) => (Heading: s.Title, s.Body, Rank: Array.FindIndex(focus, f => s.Title.Contains(f, StringComparison.Ordinal)) is var r and >= 0 ? r : focus.Length + index))
            .OrderBy(s => s.Rank);

        var blocks = new List<string>();
        var used = new List<string>();
        var count = 0;
        foreach (var (heading, body, _) in sections)
        {
            if (count >= lower)
            {
                break;
            }

            var block = Fit($"【{heading}】\n{body}", upper - count);
            if (block.Length <= heading.Length + 3)
            {
                continue;
            }

            blocks.Add(block);
            used.Add(heading);
            count += Count(block);
        }

        var text = string.Join("\n\n", blocks);
        return new MailDraft(text, Count(text), lower, upper, targetChars, used);
    }

    private static int Count(string text) => text.Count(c => c is not ('\n' or '\r'));

    /// <summary>The block as it is when it fits, else up to its last sentence end that fits.</summary>
    private static string Fit(string block, int room)
    {
        if (Count(block) <= room)
        {
            return block;
        }

        var end = 0;
        for (int i = 0, counted = 0; i < block.Length && counted < room; i++)
        {
            counted += block[i] is '\n' or '\r' ? 0 : 1;
            if (block[i] is '。' or '\n')
            {
                end = i + 1;
            }
        }

        return block[..end].TrimEnd();
    }
}
