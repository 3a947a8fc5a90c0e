/*
 * Builds the lecturer kit's numbered steps, quiz questions and FAQ entries as DTO lists from a
 * natal chart and the master glossary. The level passed in sets how much is produced: Intermediate
 * adds per-planet house steps, an aspect summary step, three more quizzes and twelve FAQs instead
 * of six. Every other level gets the two base steps, two quizzes and six FAQs. Quiz answer labels
 * are read back from the finished choice lists, so they always match wherever the correct choice
 * ends up.
 */
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// 講師キット（pageId=lecturer_kit）のステップ・クイズ・FAQ本文を生成する。
/// 唯一の責任は次の二つ。
/// ① 資格区分（<see cref="LecturerKitLevel"/>）に応じてステップ・FAQの件数を決める。中級は講師向けに厚めにし、それ以外は基本のステップ・クイズ・FAQのみとする。
/// ② 計算結果（<see cref="NatalChart"/>）と用語辞典（<see cref="MasterCatalog.Glossary"/>）から、定型の解説本文を生成する。
/// 本文は講座共通の説明で、誰の命式でも同じ文章になる。計算結果から生成されるのは、サイン・ハウス・アスペクトの具体的な当てはめ部分だけである。
/// サインのクイズでは、正答の位置を選択肢集合の並べ方から決めている。
/// 純関数で、副作用はない。
/// </summary>
public static class WesternLecturerKitContentBuilder
{
    /// <summary>
    /// Fixes the order of the per-planet house steps, and so their step numbers; each code is
    /// looked up with chart.Point and passed to PointJa.
    /// </summary>
    private static readonly string[] TenPlanetOrder =
        ["Sun", "Moon", "Mercury", "Venus", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto"];

    /// <summary>
    /// Enum.GetValues returns values ordered by their numeric value, and BuildSignQuiz takes each
    /// sign's index in this array for its distractors and rotation.
    /// </summary>
    private static readonly ZodiacSign[] AllSigns = Enum.GetValues<ZodiacSign>();

    public static IReadOnlyList<LecturerKitStepDto> BuildSteps(NatalChart chart, LecturerKitLevel level)
    {
        var list = new List<LecturerKitStepDto>();
        // Step numbers are assigned as steps are added, so they stay contiguous even when planets
        // are skipped.
        int no = 1;
        list.Add(new LecturerKitStepDto(no++.ToString(), "太陽星座を求める（占星術の起点となる値）",
            "生年月日から太陽の黄経（黄道上の位置）を計算し、どのサイン（30度区切りの12区分）に入るかを求めます。",
            $"{chart.Input.Year}年{chart.Input.Month}月{chart.Input.Day}日生まれ\u3000太陽の黄経は{WesternAstroGlossary.SignJa(chart.Sun.Sign)}内 {chart.Sun.DegreeText}",
            $"太陽星座は{WesternAstroGlossary.SignJa(chart.Sun.Sign)}", true));
        // When Ascendant is present but the hour or minute is missing, 12 and 0 are shown; the
        // "00" format pads, e.g. 7 and 5 give "07:05".
        string ascResult = chart.Ascendant is null
            ? "出生時刻が不明のため、ASCの黄経は求められません（ASCの計算には出生時刻が必須です）。"
            : $"{chart.Input.Hour ?? 12:00}:{chart.Input.Minute ?? 0:00}生まれ・出生地の緯度経度から、東の地平線が黄道と交わる点の黄経は{WesternAstroGlossary.SignJa(chart.Ascendant.Sign)}内 {chart.Ascendant.DegreeText}";
        list.Add(new LecturerKitStepDto(no++.ToString(), "ASC（アセンダント・チャートの起点）を求める",
            "出生時刻・出生地の緯度経度から、出生の瞬間に東の地平線と黄道が交わる点（ASC）を計算します。ホロスコープの12ハウスの第1室はここから始まる、チャート全体の起点です。",
            ascResult, chart.Ascendant is null ? "出生時刻不明のため参考値なし" : $"ASCは{WesternAstroGlossary.SignJa(chart.Ascendant.Sign)}", true));

        if (level == LecturerKitLevel.Intermediate)
        {
            foreach (var code in TenPlanetOrder)
            {
                var p = chart.Point(code);
                // Points missing from the chart add no step and use no number.
                if (p is null) continue;
                list.Add(new LecturerKitStepDto(no++.ToString(), $"{WesternAstroGlossary.PointJa(code)}のハウス配置を求める",
                    $"{WesternAstroGlossary.PointJa(code)}の黄経と、各ハウスのカスプ（境界）の黄経を比べ、どのハウスに入るかを求めます（{WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed)}）。",
                    $"{WesternAstroGlossary.PointJa(code)}の黄経は{WesternAstroGlossary.SignJa(p.Sign)}内 {p.DegreeText}",
                    p.House is not null ? $"第{p.House}ハウス" : "出生時刻不明のため参考値なし", true));
            }

            // Keeps at most eight major aspects, smallest orb first; OrderBy is stable, so equal
            // orbs keep their order in chart.Aspects.
            var majors = chart.Aspects.Where(a => a.IsMajor).OrderBy(a => a.Orb).Take(8).ToList();
            string majorList = majors.Count == 0
                ? "この命式には主要アスペクトが検出されませんでした。"
                : string.Join("／", majors.Select(a => $"{WesternAstroGlossary.PointJa(a.PointA)}{WesternAstroGlossary.AspectJa(a.Type)}{WesternAstroGlossary.PointJa(a.PointB)}"));
            // The count shown covers all major aspects, while the list is capped, e.g. 11 found
            // gives "11 件のうち… 上位8件".
            list.Add(new LecturerKitStepDto(no++.ToString(), "主要アスペクト一覧を求める",
                "天体どうしの黄経差（角度）を求め、メジャーアスペクト（コンジャンクション・セクスタイル・スクエア・トライン・オポジション）の許容幅（オーブ）内に収まる組み合わせを、オーブの小さい順に拾います。",
                $"検出された主要アスペクト {chart.Aspects.Count(a => a.IsMajor)} 件のうち、オーブの小さい順 上位{majors.Count}件",
                majorList, true));
        }

        return list;
    }

    public static IReadOnlyList<LecturerKitQuizDto> BuildQuiz(NatalChart chart, LecturerKitLevel level)
    {
        var list = new List<LecturerKitQuizDto>
        {
            BuildSignQuiz("1", $"{chart.Input.Year}年{chart.Input.Month}月{chart.Input.Day}日生まれのこの方の太陽星座はどれですか？", chart.Sun.Sign),
            BuildGlossaryQuiz("2", "ASC（アセンダント）"),
        };
        if (level == LecturerKitLevel.Intermediate)
        {
            list.Add(BuildGlossaryQuiz("3", "MC（エムシー）"));
            list.Add(BuildGlossaryQuiz("4", "アスペクト"));
            list.Add(BuildSignQuiz("5", $"太陽星座{WesternAstroGlossary.SignJa(chart.Sun.Sign)}のクオリティ（3区分）はどれですか？", chart.Sun.Sign, askModality: true));
        }
        return list;
    }

    public static IReadOnlyList<LecturerKitFaqDto> BuildFaq(LecturerKitLevel level)
    {
        // Take returns fewer FAQs when the glossary is shorter than the count, and the FAQs follow
        // glossary order.
        int count = level == LecturerKitLevel.Intermediate ? 12 : 6;
        return MasterCatalog.Glossary.Take(count)
            .Select(g => new LecturerKitFaqDto($"「{g.Label}」とは何ですか？", g.Value))
            .ToList();
    }

    private static LecturerKitQuizDto BuildSignQuiz(string no, string question, ZodiacSign correctSign, bool askModality = false)
    {
        string[] labels = ["A", "B", "C", "D"];
        if (askModality)
        {
            var correctModality = WesternAstroGlossary.ModalityOf(correctSign);
            var modalityChoices = Enum.GetValues<Modality>()
                .Select((m, i) => new LecturerKitQuizChoiceDto(labels[i], WesternAstroGlossary.ModalityJa(m), m == correctModality))
                .ToList();
            // Modality choices follow enum order, so the answer label is whichever position holds
            // the chart's modality.
            string modalityAnswer = modalityChoices.First(c => c.IsCorrect).Label;
            return new LecturerKitQuizDto(no, question, modalityChoices, $"{modalityAnswer}．{WesternAstroGlossary.ModalityJa(correctModality)}", "サインは4元素×3区分（クオリティ）の組み合わせで分類されます。クオリティは、そのサインが世界に働きかける姿勢（活動＝始める／不動＝維持する／柔軟＝順応する）を表します。");
        }

        int correctIdx = Array.IndexOf(AllSigns, correctSign);
        // Distractors sit 3, 6 and 9 places after the correct sign, wrapping around; with twelve
        // signs and correctIdx 10 they are indices 1, 4 and 7.
        var candidates = new int[] { (correctIdx + 3) % AllSigns.Length, (correctIdx + 6) % AllSigns.Length, (correctIdx + 9) % AllSigns.Length };
        var selection = new List<ZodiacSign> { correctSign };
        selection.AddRange(candidates.Select(i => AllSigns[i]));
        // Rotating left by correctIdx % 4 moves the correct sign off A: for index 10, rotation 2
        // turns [10,1,4,7] into [4,7,10,1], so the answer is C.
        int rotation = correctIdx % 4;
        var choices = selection.Skip(rotation).Concat(selection.Take(rotation))
            .Select((s, i) => new LecturerKitQuizChoiceDto(labels[i], WesternAstroGlossary.SignJa(s), s == correctSign))
            .ToList();
        string answerLabel = choices.First(c => c.IsCorrect).Label;
        return new LecturerKitQuizDto(no, question, choices, $"{answerLabel}．{WesternAstroGlossary.SignJa(correctSign)}", "太陽の黄経が、そのサインの範囲（30度区切り）に入っていることから求まります。");
    }

    private static LecturerKitQuizDto BuildGlossaryQuiz(string no, string correctLabel)
    {
        string[] labels = ["A", "B", "C", "D"];
        // First throws when no glossary entry has this exact label, so the glossary must contain
        // every label BuildQuiz passes.
        var g = MasterCatalog.Glossary.First(x => x.Label == correctLabel);
        // Distractors are the first three other entries in glossary order. The correct term is
        // always choice A, which the fixed "A．" answer relies on.
        var others = MasterCatalog.Glossary.Where(x => x.Label != correctLabel).Take(3).ToList();
        var selection = new List<(string Text, bool Correct)> { (g.Label, true) };
        selection.AddRange(others.Select(d => (d.Label, false)));
        var choices = selection.Select((o, i) => new LecturerKitQuizChoiceDto(labels[i], o.Text, o.Correct)).ToList();
        return new LecturerKitQuizDto(no, $"次の説明はどの用語のものですか？\n「{g.Value}」", choices, $"A．{g.Label}", "用語辞典（マスタ画面「流派・マスタ」）の解説文をそのまま出題しています。");
    }
}
