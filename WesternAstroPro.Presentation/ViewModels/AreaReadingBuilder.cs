/*
 * Builds exactly twelve reading lines, one per house 1 to 12 in order. Each line joins a fixed
 * area label, the theme and emphasis from ReadingMaster, and the chart points whose House equals
 * that number.
 */
using System.Linq;
using System.Text;
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Text;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// ハウス（生活領域 1-12）ごとに入っている天体を読む、人生指向の領域別リーディングを組み立てる純粋ビルダー。
/// ハウスのテーマと強調点は <see cref="ReadingMaster"/> から取り、「この領域で何が起きやすいか」という人生シーンで語る。
/// </summary>
public static class AreaReadingBuilder
{
    /// <summary>領域別リーディングを束ねるグループ名。</summary>
    public const string Group = "領域リーディング";

    /// <summary>
    /// Indexed by house minus one, so these twelve entries must stay in house order: house 1 reads
    /// index 0.
    /// </summary>
    private static readonly string[] AreaLabels =
    {
        "自己", "所有", "知性", "家庭", "創造", "労働", "関係", "共有", "探求", "社会", "仲間", "内面"
    };

    public static IReadOnlyList<ReadingLineDto> BuildLines(NatalChart chart)
    {
        var lines = new List<ReadingLineDto>();
        for (var house = 1; house <= 12; house++)
        {
            var label = AreaLabels[house - 1];
            var theme = ReadingMaster.HouseTheme(house);
            var emphasis = ReadingMaster.HouseEmphasis(house);
            // Keeps the chart's own point order; a point whose House lies outside 1 to 12 appears
            // in no line.
            var here = chart.Points.Where(p => p.House == house).ToList();

            var body = new StringBuilder();
            body.Append("第").Append(house).Append("ハウス（").Append(theme).Append("）は、人生領域でいう「")
                .Append(label).Append("」にあたります。")
                .Append(emphasis).Append('。');

            if (here.Count > 0)
            {
                body.Append(" この領域には出生図でつぎの天体が入っています：");
                body.Append(string.Join("、", here.Select(p =>
                    WesternAstroGlossary.PointJa(p.Key) + "（" + ReadingMaster.PointDomain(p.Key) + "）")));
                body.Append('。');
            }
            else
            {
                body.Append(" この出生図では、この領域に天体は入っていません。ハウスの支配星やカスプのサインから読み取ってください。");
            }

            // The short summary joins point names with a middle dot, or uses a fixed placeholder
            // for an empty house, so it is never blank.
            var meaning = here.Count == 0
                ? "天体なし"
                : string.Join("・", here.Select(p => WesternAstroGlossary.PointJa(p.Key)));
            lines.Add(new ReadingLineDto(Group, $"第{house}ハウス「{label}」", meaning, body.ToString()));
        }

        return lines;
    }
}
