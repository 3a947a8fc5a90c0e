/*
 * Turns the most recent computed chart (LastChart) into outward-facing text and files: an e-mail
 * draft, an indented JSON export under the user's Documents folder, and the report lines for a
 * printed reading. A CSV batch command runs _executeReading once per row with the screen's current
 * location, time zone and rule set, and collects results and per-row failures in BatchResults. The
 * user rule-set commands move a WesternCalculationProfile between the store and four label-bound
 * properties, and recompute the chart when the user-defined set is selected. The overrides feed
 * the shared shell's AI assistant and social-post features with keyword-selected guide and
 * glossary excerpts, a compact chart summary, hashtags and client names to keep out of posts.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using System.Text.Json;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Presentation.ViewModels;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// Main operation-assist screen for the Western Astrology Professional edition.
/// This intentionally inherits FortuneKit's shared shell instead of copying another fortune app's UI.
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Builds the draft only from current state. LastChart supplies the client name and signs; the
    /// brand, theme, rule-set name, signature lines and the first four lines of PreviewText come
    /// from bound properties, so the draft matches what the preview shows.
    /// </summary>
    [RelayCommand]
    private void GenerateMailDraft()
    {
        // With no chart there is nothing to summarise, so the draft box gets a prompt to run a
        // reading first and StatusMessage is left unchanged.
        if (LastChart is null)
        {
            MailDraftText = "鑑定実行後に下書きを生成できます。";
            return;
        }
        var chart = LastChart;
        string name = chart.Input.Name;
        // A blank brand name falls back to a generic Western-astrology label so the greeting never
        // has an empty slot.
        string brand = string.IsNullOrWhiteSpace(BrandName) ? "西洋占星術 鑑定" : BrandName;
        var sun = chart.Sun;
        var moon = chart.Moon;
        var asc = chart.Ascendant;
        // The ASC segment and the two signature lines are added only when they have a value. A
        // chart with no Ascendant therefore shows just sun and moon, and blank practitioner fields
        // add no empty lines.
        string body =
            $"{name} 様\n\n" +
            $"この度は{brand}をご利用いただきありがとうございます。\n" +
            $"ご依頼の鑑定（テーマ: {IntakeThemeText}）の結果をお送りします。\n\n" +
            $"■ チャートの骨格\n" +
            $"太陽 {PointSignText(sun)}・月 {PointSignText(moon)}" + (asc is null ? "" : "・ASC " + PointSignText(asc)) + "\n" +
            $"流派 {SelectedRuleSetName}\n\n" +
            $"■ 所見の要約\n{FirstLines(PreviewText, 4)}\n\n" +
            $"詳しい鑑定書（PDF）を添付しております。ご不明点はお気軽にご返信ください。\n\n" +
            (string.IsNullOrWhiteSpace(PractitionerName) ? "" : PractitionerName + "\n") +
            (string.IsNullOrWhiteSpace(PractitionerContact) ? "" : PractitionerContact + "\n");
        MailDraftText = body;
        StatusMessage = "鑑定書メールの下書きを生成しました（本文をコピーしてご利用ください）。";
    }

    /// <summary>
    /// Writes one timestamped JSON file per export. Failures in creating the folder, serializing or
    /// writing are caught and shown in JsonExportStatus instead of propagating.
    /// </summary>
    [RelayCommand]
    private void ExportChartJson()
    {
        if (LastChart is null) { JsonExportStatus = "鑑定実行後にエクスポートできます。"; return; }
        try
        {
            string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "WesternAstroPro", "Exports");
            // CreateDirectory does nothing when the folder already exists, so the first export
            // creates Documents/WesternAstroPro/Exports and later exports reuse it.
            System.IO.Directory.CreateDirectory(dir);
            // Splitting on invalid file-name characters and joining with underscores replaces each
            // such character, e.g. "A/B" becomes "A_B". The seconds-resolution timestamp keeps
            // exports made in different seconds in separate files.
            string safe = string.Join("_", LastChart.Input.Name.Split(System.IO.Path.GetInvalidFileNameChars()));
            string path = System.IO.Path.Combine(dir, $"{safe}_{System.DateTime.Now:yyyyMMdd_HHmmss}.json");
            var chart = LastChart;
            // The anonymous projection sets the file layout apart from the domain types. Signs,
            // points, aspects, zodiac and house system are written as Japanese labels from
            // WesternAstroGlossary, and orbs are rounded to two decimals, e.g. 3.14159 becomes
            // 3.14.
            var export = new
            {
                Name = chart.Input.Name,
                BirthDate = $"{chart.Input.Year:0000}-{chart.Input.Month:00}-{chart.Input.Day:00}",
                BirthTime = chart.Input.TimeKnown && chart.Input.Hour.HasValue
                    ? $"{chart.Input.Hour:00}:{chart.Input.Minute.GetValueOrDefault():00}"
                    : "時刻不明",
                Gender = ResolveGender().ToString(),
                RuleSet = SelectedRuleSetName,
                LocationName = chart.Input.LocationName,
                Latitude = chart.Input.Latitude,
                Longitude = chart.Input.Longitude,
                TimeZoneId = chart.Input.TimeZoneId,
                Zodiac = WesternAstroGlossary.ZodiacTypeJa(chart.Settings.Zodiac),
                HouseSystem = WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed),
                Points = chart.Points.Select(p => new
                {
                    Point = WesternAstroGlossary.PointJa(p.Key),
                    Sign = WesternAstroGlossary.SignJa(p.Sign),
                    DegreeText = p.DegreeText,
                    House = p.House,
                    Retrograde = p.Retrograde,
                }),
                Aspects = chart.Aspects.Select(a => new
                {
                    A = WesternAstroGlossary.PointJa(a.PointA),
                    Aspect = WesternAstroGlossary.AspectJa(a.Type),
                    B = WesternAstroGlossary.PointJa(a.PointB),
                    Orb = System.Math.Round(a.Orb, 2),
                }),
            };
            System.IO.File.WriteAllText(path, JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true }));
            JsonExportStatus = "JSONを書き出しました:\n" + path;
            StatusMessage = "チャートJSONをエクスポートしました。";
        }
        catch (System.Exception ex) { JsonExportStatus = "エクスポートに失敗しました: " + ex.Message; }
    }

    [RelayCommand]
    private void RunBatchReading()
    {
        // Rows from a previous run are cleared first, so the grid only shows the latest file.
        BatchResults.Clear();
        // Surrounding whitespace and double quotes are stripped so a quoted path still resolves.
        string path = BatchCsvPath.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            BatchStatus = "CSVファイルのパスが正しくありません。氏名,生年月日,出生時刻,性別 のCSVを指定してください。";
            return;
        }
        try
        {
            int ok = 0, ng = 0;
            // Each line is read as name, birth date, optional time and optional gender. Lines with
            // fewer than two fields, and header rows whose first field is 氏名 or name, are skipped
            // and count as neither success nor failure.
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                var f = line.Split(',');
                if (f.Length < 2 || f[0].Trim() == "氏名" || f[0].Trim() == "name") continue;
                string name = f[0].Trim();
                // A bad date records an error row and a failure but does not stop the loop. A
                // missing or unparsable time becomes null, which makes the request time-unknown.
                if (!System.DateOnly.TryParse(f[1].Trim(), out var bd)) { BatchResults.Add(new BatchReadingRow(name, "", "", "", "生年月日の形式エラー")); ng++; continue; }
                System.TimeOnly? bt = f.Length > 2 && System.TimeOnly.TryParse(f[2].Trim(), out var t) ? t : null;
                string g = f.Length > 3 ? f[3].Trim() : "不明";
                // Only 男/男性 and 女/女性 map to a gender; anything else, including a missing column,
                // becomes Unknown.
                var gender = g == "男" || g == "男性" ? Gender.Male : (g == "女" || g == "女性" ? Gender.Female : Gender.Unknown);
                try
                {
                    // Every row shares the screen's current latitude, longitude, time zone and
                    // selected rule set, plus the fixed theme 総合鑑定. Only name, date, time and
                    // gender vary per row.
                    var request = new ReadingRequest(name, bd.Year, bd.Month, bd.Day, bt?.Hour, bt?.Minute, bt.HasValue,
                        gender, ParseLatitude(), ParseLongitude(), ResolveTimeZoneId(), SelectedRuleSetId, "総合鑑定");
                    var chart = _executeReading.ComputeChart(request);
                    BatchResults.Add(new BatchReadingRow(name, PointSignText(chart.Sun), PointSignText(chart.Moon),
                        chart.Ascendant is null ? "—" : PointSignText(chart.Ascendant), ""));
                    ok++;
                }
                catch (System.Exception ex) { BatchResults.Add(new BatchReadingRow(name, "", "", "", ex.Message)); ng++; }
            }
            // For example, 10 data rows with 2 bad dates report 10 rows processed, 8 computed and
            // 2 failed.
            BatchStatus = $"{ok + ng} 件中 {ok} 件を計算しました（失敗 {ng} 件）。";
            StatusMessage = "CSV一括鑑定を実行しました。";
        }
        catch (System.Exception ex) { BatchStatus = "一括鑑定でエラーが発生しました: " + ex.Message; }
    }

    /// <summary>
    /// The fallback order is the saved user profile, then the first catalog rule set's profile,
    /// then a tropical WESTERN_STANDARD profile, so the four selectors always get a label.
    /// </summary>
    private void LoadUserRuleSet()
    {
        var profile = _userRuleSetStore.Load() ?? _ruleSetCatalog.GetAll().FirstOrDefault()?.Profile
                      ?? new WesternCalculationProfile(ExecuteReadingUseCase.StandardRuleSetId, "標準", ZodiacType.Tropical);
        // LabelOf turns each profile axis into the display label the selectors bind to.
        // SaveUserRuleSet parses those same labels back, so both sides rely on the same
        // RuleSetAxisLabels tables.
        UserZodiac = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.Zodiac, profile.Zodiac);
        UserHouse = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.House, profile.HouseSystem);
        UserAspect = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.Aspect, profile.AspectProfile);
        UserMinorAspect = RuleSetAxisLabels.LabelOf(RuleSetAxisLabels.MinorAspect, profile.IncludeMinorAspects);
    }

    [RelayCommand]
    private void SaveUserRuleSet()
    {
        // Zodiac is parsed first because it decides the ayanamsa argument: lahiri for sidereal,
        // null otherwise.
        var zodiac = RuleSetAxisLabels.Parse(RuleSetAxisLabels.Zodiac, UserZodiac);
        var profile = new WesternCalculationProfile(
            JsonUserRuleSetStore.RuleSetId,
            "ユーザー定義",
            zodiac,
            zodiac == ZodiacType.Sidereal ? "lahiri" : null,
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.House, UserHouse),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.Aspect, UserAspect),
            RuleSetAxisLabels.Parse(RuleSetAxisLabels.MinorAspect, UserMinorAspect));
        // The fixed id WESTERN_ASTRO_USER_DEFINED ties the saved profile to the selectable rule
        // set that is checked below.
        _userRuleSetStore.Save(profile);
        UserRuleSetStatus = $"ユーザー定義流派を保存しました（{System.DateTime.Now:HH:mm}）。鑑定で『ユーザー定義』を選ぶと反映されます。";
        StatusMessage = "ユーザー定義流派を保存しました。";
        // Re-run so a currently-selected user rule set takes effect immediately.
        if (SelectedRuleSetId == JsonUserRuleSetStore.RuleSetId) RecomputeChart();
    }

    // ----- AI assistant (WesternAstroPro-specific 【ガイド】選別 / 用語辞典 / 今の鑑定 summary) -----

    /// <inheritdoc />
    protected override string BuildAssistantSystemPrompt(string question)
    {
        // Assembles the prompt in a fixed order: behaviour rules, then the guide and glossary
        // sections only when they have hits, then the current-chart summary, which is always
        // present.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("あなたは西洋占星術鑑定ソフト『西洋占星術プロ鑑定ソフト』に組み込まれた、親切な日本語アシスタントです。");
        sb.AppendLine("下の【ガイド】【用語辞典】【今の鑑定】に書かれた範囲だけを根拠に、質問に直接関係することだけを簡潔に（目安2〜4文）答えてください。");
        sb.AppendLine("質問と関係のない機能の説明を混ぜないこと。根拠に無いことは推測せず、『鑑定結果の画面をご確認ください』『販売者へお問い合わせください』と案内すること。");
        sb.AppendLine("新しい運勢の予言や断定はしないこと。占いの最終的な判断はアプリの計算結果が正です。敬体で答えること。");
        sb.AppendLine();

        var faqHits = SelectRelevantFaq(question);
        if (faqHits.Count > 0)
        {
            sb.AppendLine("【ガイド（アプリの使い方）】");
            foreach (string f in faqHits) sb.AppendLine("・" + f);
            sb.AppendLine();
        }

        var glossaryHits = SelectRelevantGlossary(question);
        if (glossaryHits.Count > 0)
        {
            sb.AppendLine("【用語辞典】");
            foreach (var (label, value) in glossaryHits) sb.AppendLine($"・{label}：{value}");
            sb.AppendLine();
        }

        sb.AppendLine("【今の鑑定(表示中のチャート)】");
        sb.AppendLine(CurrentChartSummaryForAi());
        return sb.ToString();
    }

    /// <summary>ガイド(FAQ)から、質問に含まれるキーワードの多い回答を最大2件選ぶ。
    /// 1件も当たらないときは、基本の回答を2件渡す。</summary>
    private static List<string> SelectRelevantFaq(string question)
    {
        // Each FAQ entry is scored by how many of its keywords appear in the question, using exact
        // ordinal matching. Zero scores are dropped and the top two are kept; an entry matching
        // three keywords beats one matching one, and ties keep catalog order because
        // OrderByDescending is stable.
        var hits = MasterCatalog.Faq
            .Select(e => (e.Answer, score: e.Keywords.Count(k => question.Contains(k, StringComparison.Ordinal))))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score).Take(2).Select(x => x.Answer).ToList();
        // With no match, FAQ entries 0 and 4 are sent as defaults so the prompt always carries
        // some guide text.
        if (hits.Count == 0)
        {
            hits.Add(MasterCatalog.Faq[0].Answer);
            hits.Add(MasterCatalog.Faq[4].Answer);
        }
        return hits;
    }

    private static List<(string Label, string Value)> SelectRelevantGlossary(string question)
    {
        // A glossary entry is a hit when its whole label appears in the question. Unlike the FAQ
        // selection, there is no ranking and no cap.
        var hits = MasterCatalog.Glossary
            .Where(g => question.Contains(g.Label, StringComparison.Ordinal))
            .Select(g => (g.Label, g.Value))
            .ToList();
        if (hits.Count == 0)
        {
            // When no label matches, up to eight entries whose labels contain any
            // CoreGlossaryTerms word are sent instead, in catalog order.
            hits = MasterCatalog.Glossary
                .Where(g => CoreGlossaryTerms.Any(t => g.Label.Contains(t, StringComparison.Ordinal)))
                .Select(g => (g.Label, g.Value))
                .Take(8)
                .ToList();
        }
        return hits;
    }

    /// <summary>AI 用に数行に圧縮した「表示中のチャート」サマリ（Points 一覧は送らない）。</summary>
    private string CurrentChartSummaryForAi()
    {
        var chart = LastChart;
        // With no chart, the summary tells the assistant how a reading is started, so its answers
        // can point the user there.
        if (chart is null)
            return "まだ鑑定が実行されていません。『鑑定実行』画面で生年月日・出生時刻・出生地などを入力して鑑定すると、ここにチャートが入ります。";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"対象: {chart.Input.Name} 様／太陽: {PointSignText(chart.Sun)}／月: {PointSignText(chart.Moon)}");
        // MC is printed only as part of the ASC line, so it is omitted whenever Ascendant is null,
        // even if Midheaven has a value.
        if (chart.Ascendant is not null)
            sb.AppendLine("ASC: " + PointSignText(chart.Ascendant)
                          + (chart.Midheaven is null ? "" : "／MC: " + PointSignText(chart.Midheaven)));
        sb.AppendLine($"黄道帯: {WesternAstroGlossary.ZodiacTypeJa(chart.Settings.Zodiac)}／ハウス: {WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed)}");
        // Only the first three major aspects in chart order are listed, to keep the prompt short.
        // The line is skipped when there are none.
        var majorAspects = chart.Aspects.Where(a => a.IsMajor).Take(3)
            .Select(a => $"{WesternAstroGlossary.PointJa(a.PointA)}-{WesternAstroGlossary.AspectJa(a.Type)}-{WesternAstroGlossary.PointJa(a.PointB)}");
        if (majorAspects.Any())
            sb.AppendLine($"主要アスペクト: {string.Join("・", majorAspects)}");
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override string? BuildSocialPostTopicSummary()
    {
        var chart = LastChart;
        // Without a chart there is no topic, so null is returned. The summary built below contains
        // no client name.
        if (chart is null) return null;

        var sb = new System.Text.StringBuilder();
        sb.Append($"占術: 西洋占星術／鑑定テーマ: {IntakeThemeText}");
        sb.Append($"／太陽: {PointSignText(chart.Sun)}／月: {PointSignText(chart.Moon)}");
        if (chart.Ascendant is not null)
            sb.Append($"／ASC: {PointSignText(chart.Ascendant)}");
        sb.Append($"／黄道帯: {WesternAstroGlossary.ZodiacTypeJa(chart.Settings.Zodiac)}・ハウス: {WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed)}");

        var majorAspects = chart.Aspects.Where(a => a.IsMajor).Take(3)
            .Select(a => $"{WesternAstroGlossary.PointJa(a.PointA)}-{WesternAstroGlossary.AspectJa(a.Type)}-{WesternAstroGlossary.PointJa(a.PointB)}")
            .ToList();
        if (majorAspects.Count > 0)
            sb.Append($"／主要アスペクト: {string.Join("・", majorAspects)}");

        return sb.ToString();
    }

    /// <summary>
    /// Hashtag seeds for a social-media post about a western-astrology reading.
    /// </summary>
    protected override IReadOnlyList<string> SocialPostHashtagSeeds { get; } =
        ["西洋占星術", "ホロスコープ", "占い"];

    /// <summary>
    /// 相談者氏名は SNS 投稿文から伏せる（本人に黙って公開しない方針）。
    /// 鑑定対象の氏名と、鑑定依頼欄で入力された表示名を禁止語に含める。
    /// </summary>
    protected override IReadOnlyList<string>? SocialPostForbiddenTerms
    {
        get
        {
            // Collects up to three distinct non-blank names: the chart subject, the intake display
            // name and the selected customer. Duplicates are detected by exact string match, and
            // null is returned instead of an empty list when there are none.
            var terms = new List<string>();
            string? chartName = LastChart?.Input.Name;
            if (!string.IsNullOrWhiteSpace(chartName)) terms.Add(chartName);
            if (!string.IsNullOrWhiteSpace(IntakeDisplayName) && !terms.Contains(IntakeDisplayName))
                terms.Add(IntakeDisplayName);
            string? customerName = SelectedCustomer?.DisplayName;
            if (!string.IsNullOrWhiteSpace(customerName) && !terms.Contains(customerName))
                terms.Add(customerName);
            return terms.Count > 0 ? terms : null;
        }
    }

    /// <summary>
    /// 西洋占星術プロ鑑定書の明細行（骨格・天体・ハウス・アスペクト・運勢など）を組み立てます。
    /// </summary>
    public static IReadOnlyList<ReadingLineDto> BuildReportLines(NatalChart chart)
    {
        // Rows are grouped by their first column in a fixed order: the skeleton (sun, moon,
        // optional ASC/MC, zodiac and house system), then planets, house cusps, major aspects, up
        // to twelve forecast months, and finally the transit-guide and area lines.
        var lines = new List<ReadingLineDto>
        {
            new("骨格", "太陽", WesternAstroGlossary.SignJa(chart.Sun.Sign) + " " + chart.Sun.DegreeText,
                chart.Sun.House is null ? "" : $"第{chart.Sun.House}ハウス"),
            new("骨格", "月", WesternAstroGlossary.SignJa(chart.Moon.Sign) + " " + chart.Moon.DegreeText,
                chart.Moon.House is null ? "" : $"第{chart.Moon.House}ハウス"),
        };
        if (chart.Ascendant is not null)
            lines.Add(new("骨格", "ASC", WesternAstroGlossary.SignJa(chart.Ascendant.Sign) + " " + chart.Ascendant.DegreeText, ""));
        if (chart.Midheaven is not null)
            lines.Add(new("骨格", "MC", WesternAstroGlossary.SignJa(chart.Midheaven.Sign) + " " + chart.Midheaven.DegreeText, ""));
        lines.Add(new("骨格", "黄道帯/ハウス",
            $"{WesternAstroGlossary.ZodiacTypeJa(chart.Settings.Zodiac)} / {WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed)}", ""));

        // Asc and MC are left out of the planet rows because they already appear in the skeleton
        // section. Retrograde points get an "(R)" suffix after the degree text.
        foreach (var p in chart.Points.Where(p => p.Key is not ("Asc" or "MC")))
            lines.Add(new("天体", WesternAstroGlossary.PointJa(p.Key),
                WesternAstroGlossary.SignJa(p.Sign) + " " + p.DegreeText + (p.Retrograde ? "(R)" : ""),
                p.House is null ? "" : $"第{p.House}ハウス"));

        // Null glossary results become empty strings, so a house row never carries null text.
        foreach (var c in chart.Houses)
            lines.Add(new("ハウス", $"第{c.House}ハウス", WesternAstroGlossary.SignJa(c.Sign) ?? "",
                WesternAstroGlossary.HouseSystemJa(c.System) ?? ""));

        // The orb is formatted to one decimal with a degree sign, e.g. 2.46 gives オーブ 2.5°.
        foreach (var a in chart.Aspects.Where(a => a.IsMajor))
            lines.Add(new("アスペクト",
                WesternAstroGlossary.PointJa(a.PointA) + "-" + WesternAstroGlossary.PointJa(a.PointB),
                WesternAstroGlossary.AspectJa(a.Type),
                $"オーブ {a.Orb:F1}°"));

        var forecast = chart.Forecast;
        if (forecast is not null)
            foreach (var entry in forecast.Entries.Take(12))
                lines.Add(new("運勢", entry.Date.ToString("yyyy/MM"),
                    $"{WesternAstroGlossary.PointJa(entry.TransitPoint)} {WesternAstroGlossary.AspectJa(entry.Aspect)} {WesternAstroGlossary.PointJa(entry.NatalPoint)}",
                    entry.Theme));

        // The transit-guide and area lines are appended after all chart-derived rows, in that
        // order.
        lines.AddRange(TransitCompleteGuideBuilder.BuildLines(chart));
        lines.AddRange(AreaReadingBuilder.BuildLines(chart));

        return lines;
    }
}
