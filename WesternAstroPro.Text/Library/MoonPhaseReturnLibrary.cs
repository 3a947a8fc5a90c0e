/*
 * Serves a fixed table of sixteen Japanese reading entries, one for each of eight moon phases in
 * each of two viewpoints, under keys of the form "phase:viewpoint". A caller holding a phase
 * display name uses FindByPhaseDisplayName, which maps the name to a phase key through PhaseKeyFor
 * and hands it to Find. Find joins that key with the viewpoint key and scans the table for a
 * match. The table is built once and never changes afterward, so lookups share no mutable state.
 * The phase keys produced by PhaseKeyFor must match the key prefixes written in BuildEntries; if
 * they drift apart, a recognized name still finds nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace WesternAstroPro.Text.Library;

public static class MoonPhaseReturnLibrary
{
    /// <summary>
    /// Built once during static initialization of the class, and every lookup scans this same list,
    /// so the order and contents set in BuildEntries are what callers see.
    /// </summary>
    private static readonly IReadOnlyList<PremiumReadingEntry> All = BuildEntries();

    /// <summary>
    /// Hands out the same list instance as All, in cycle order from new moon to balsamic, with the
    /// inner entry before the action entry for each phase.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    /// <summary>
    /// Cuts the name at the first full-width '（' so that any parenthesised suffix is ignored; for
    /// example, "上弦の月（…）" has '（' at index 4, slices to "上弦の月" and yields "first_quarter". Only the
    /// full-width parenthesis is handled, so an ASCII "(" suffix falls to the default arm and
    /// returns null. The match is exact, with no trimming, so stray whitespace also gives null. A
    /// name that starts with '（' slices to an empty string and returns null. A null argument
    /// throws, because Contains is called on it.
    /// </summary>
    public static string? PhaseKeyFor(string phaseDisplayName) =>
        (phaseDisplayName.Contains('（') ? phaseDisplayName[..phaseDisplayName.IndexOf('（')] : phaseDisplayName) switch
        {
            "新月" => "new_moon",
            "三日月" => "waxing_crescent",
            "上弦の月" => "first_quarter",
            "十三夜" => "waxing_gibbous",
            "満月" => "full_moon",
            "更待月" => "waning_gibbous",
            "下弦の月" => "last_quarter",
            "暁の月" => "balsamic",
            _ => null
        };

    /// <summary>
    /// Returns the entry whose key equals "phaseKey:viewpointKey", or null when none matches. The
    /// table only has "inner" and "action" viewpoints, so any other viewpoint key returns null.
    /// </summary>
    public static PremiumReadingEntry? Find(string phaseKey, string viewpointKey)
    {
        // Builds the key with the same colon format used in BuildEntries; for example,
        // ("full_moon", "action") gives "full_moon:action". A null part concatenates as empty,
        // giving something like "full_moon:", which matches no entry.
        var key = phaseKey + ":" + viewpointKey;
        // Scans all sixteen entries and compares keys with ordinal, case-sensitive string
        // equality. If two entries ever shared a key, the earlier one in BuildEntries would win.
        return All.FirstOrDefault(e => e.Key == key);
    }

    /// <summary>
    /// Converts a display name straight to an entry in one call, returning null either when the
    /// name is not a known phase or when the viewpoint key is absent from the table.
    /// </summary>
    public static PremiumReadingEntry? FindByPhaseDisplayName(string phaseDisplayName, string viewpointKey)
    {
        var phaseKey = PhaseKeyFor(phaseDisplayName);
        // Returns early on an unrecognized name, so Find is only ever reached with one of the
        // eight phase keys from PhaseKeyFor.
        return phaseKey is null ? null : Find(phaseKey, viewpointKey);
    }

    /// <summary>
    /// Each entry takes the same first argument, a key of the form "phase:viewpoint", a title and a
    /// body. The bodies share one sentence template, and only the phase name, that phase's theme
    /// phrases and the viewpoint phrases change between them, so a wording change meant for all
    /// readings has to be repeated in all sixteen. Adding a phase means adding both of its keyed
    /// entries here and a matching arm in PhaseKeyFor. Otherwise the new entries are reachable only
    /// through Find or Entries.
    /// </summary>
    private static List<PremiumReadingEntry> BuildEntries() =>
    [
        new PremiumReadingEntry("月相・リターン", "new_moon:inner", "心の状態から見た新月の深読み", "新月が巡るこの時期は、物事の芽が新しく生まれるという節目。心の状態の視点では、気持ちの揺れ方に表れる変化が出ます。新月という月相では、心の状態の傾向の手がかりとします。新月に入ると表には出にくい心の温度が表に出ます。新月なら願いや目標を新しく描くでしょう。心の状態から見ると、新月らしい実感が心の状態に育ちます。新月なら、心の状態の面で静かに自分の気持ちを確かめるとき気づきがあります。新月であっても、心の状態に気分の波に振り回されやすい面が出たときは、新月の物事の芽が新しく生まれることを意識すると、心の状態らしさが整います。新月は月の暦が一巡する中の一場面で、心の状態を映す通過点にすぎません。新月を意識しつつ、焦らずに心の状態の面で願いや目標を新しく描くことも、心の状態にとって新月の実感は支えになるでしょう。この月相の要点は、「心の状態から見た新月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "new_moon:action", "行動の指針から見た新月の深読み", "新月が巡るこの時期は、物事の芽が新しく生まれるという節目。行動の指針の視点では、日々の動き方に表れる変化が出ます。新月という月相では、行動の指針の傾向の手がかりとします。新月に入ると次に取るべき具体的な一手が表に出ます。新月なら願いや目標を新しく描くでしょう。行動の指針から見ると、新月らしい実感が行動の指針に育ちます。新月なら、行動の指針の面で今日の予定を少し組み直すとき気づきがあります。新月であっても、行動の指針に勢いだけで動きすぎる面が出たときは、新月の物事の芽が新しく生まれることを意識すると、行動の指針らしさが整います。新月は月の暦が一巡する中の一場面で、行動の指針を映す通過点にすぎません。新月を意識しつつ、焦らずに行動の指針の面で願いや目標を新しく描くことも、行動の指針にとって新月の実感は支えになるでしょう。この月相の要点は、「行動の指針から見た新月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "waxing_crescent:inner", "心の状態から見た三日月の深読み", "三日月が巡るこの時期は、動き出した意志が形を持つという節目。心の状態の視点では、気持ちの揺れ方に表れる変化が出ます。三日月という月相では、心の状態の傾向の手がかりとします。三日月に入ると表には出にくい心の温度が表に出ます。三日月なら小さな一歩を積み重ねるでしょう。心の状態から見ると、三日月らしい実感が心の状態に育ちます。三日月なら、心の状態の面で静かに自分の気持ちを確かめるとき気づきがあります。三日月であっても、心の状態に気分の波に振り回されやすい面が出たときは、三日月の動き出した意志が形を持つことを意識すると、心の状態らしさが整います。三日月は月の暦が一巡する中の一場面で、心の状態を映す通過点にすぎません。三日月を意識しつつ、焦らずに心の状態の面で小さな一歩を積み重ねることも、心の状態にとって三日月の実感は支えになるでしょう。この月相の要点は、「心の状態から見た三日月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "waxing_crescent:action", "行動の指針から見た三日月の深読み", "三日月が巡るこの時期は、動き出した意志が形を持つという節目。行動の指針の視点では、日々の動き方に表れる変化が出ます。三日月という月相では、行動の指針の傾向の手がかりとします。三日月に入ると次に取るべき具体的な一手が表に出ます。三日月なら小さな一歩を積み重ねるでしょう。行動の指針から見ると、三日月らしい実感が行動の指針に育ちます。三日月なら、行動の指針の面で今日の予定を少し組み直すとき気づきがあります。三日月であっても、行動の指針に勢いだけで動きすぎる面が出たときは、三日月の動き出した意志が形を持つことを意識すると、行動の指針らしさが整います。三日月は月の暦が一巡する中の一場面で、行動の指針を映す通過点にすぎません。三日月を意識しつつ、焦らずに行動の指針の面で小さな一歩を積み重ねることも、行動の指針にとって三日月の実感は支えになるでしょう。この月相の要点は、「行動の指針から見た三日月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "first_quarter:inner", "心の状態から見た上弦の月の深読み", "上弦の月が巡るこの時期は、迷いを越えて前へ進むという節目。心の状態の視点では、気持ちの揺れ方に表れる変化が出ます。上弦の月という月相では、心の状態の傾向の手がかりとします。上弦の月に入ると表には出にくい心の温度が表に出ます。上弦の月なら立ちはだかる壁を越えていくでしょう。心の状態から見ると、上弦の月らしい実感が心の状態に育ちます。上弦の月なら、心の状態の面で静かに自分の気持ちを確かめるとき気づきがあります。上弦の月であっても、心の状態に気分の波に振り回されやすい面が出たときは、上弦の月の迷いを越えて前へ進むことを意識すると、心の状態らしさが整います。上弦の月は月の暦が一巡する中の一場面で、心の状態を映す通過点にすぎません。上弦の月を意識しつつ、焦らずに心の状態の面で立ちはだかる壁を越えていくことも、心の状態にとって上弦の月の実感は支えになるでしょう。この月相の要点は、「心の状態から見た上弦の月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "first_quarter:action", "行動の指針から見た上弦の月の深読み", "上弦の月が巡るこの時期は、迷いを越えて前へ進むという節目。行動の指針の視点では、日々の動き方に表れる変化が出ます。上弦の月という月相では、行動の指針の傾向の手がかりとします。上弦の月に入ると次に取るべき具体的な一手が表に出ます。上弦の月なら立ちはだかる壁を越えていくでしょう。行動の指針から見ると、上弦の月らしい実感が行動の指針に育ちます。上弦の月なら、行動の指針の面で今日の予定を少し組み直すとき気づきがあります。上弦の月であっても、行動の指針に勢いだけで動きすぎる面が出たときは、上弦の月の迷いを越えて前へ進むことを意識すると、行動の指針らしさが整います。上弦の月は月の暦が一巡する中の一場面で、行動の指針を映す通過点にすぎません。上弦の月を意識しつつ、焦らずに行動の指針の面で立ちはだかる壁を越えていくことも、行動の指針にとって上弦の月の実感は支えになるでしょう。この月相の要点は、「行動の指針から見た上弦の月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "waxing_gibbous:inner", "心の状態から見た十三夜の深読み", "十三夜が巡るこの時期は、仕上げへ向けて調整するという節目。心の状態の視点では、気持ちの揺れ方に表れる変化が出ます。十三夜という月相では、心の状態の傾向の手がかりとします。十三夜に入ると表には出にくい心の温度が表に出ます。十三夜なら細部を見直し形を整えるでしょう。心の状態から見ると、十三夜らしい実感が心の状態に育ちます。十三夜なら、心の状態の面で静かに自分の気持ちを確かめるとき気づきがあります。十三夜であっても、心の状態に気分の波に振り回されやすい面が出たときは、十三夜の仕上げへ向けて調整することを意識すると、心の状態らしさが整います。十三夜は月の暦が一巡する中の一場面で、心の状態を映す通過点にすぎません。十三夜を意識しつつ、焦らずに心の状態の面で細部を見直し形を整えることも、心の状態にとって十三夜の実感は支えになるでしょう。この月相の要点は、「心の状態から見た十三夜の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "waxing_gibbous:action", "行動の指針から見た十三夜の深読み", "十三夜が巡るこの時期は、仕上げへ向けて調整するという節目。行動の指針の視点では、日々の動き方に表れる変化が出ます。十三夜という月相では、行動の指針の傾向の手がかりとします。十三夜に入ると次に取るべき具体的な一手が表に出ます。十三夜なら細部を見直し形を整えるでしょう。行動の指針から見ると、十三夜らしい実感が行動の指針に育ちます。十三夜なら、行動の指針の面で今日の予定を少し組み直すとき気づきがあります。十三夜であっても、行動の指針に勢いだけで動きすぎる面が出たときは、十三夜の仕上げへ向けて調整することを意識すると、行動の指針らしさが整います。十三夜は月の暦が一巡する中の一場面で、行動の指針を映す通過点にすぎません。十三夜を意識しつつ、焦らずに行動の指針の面で細部を見直し形を整えることも、行動の指針にとって十三夜の実感は支えになるでしょう。この月相の要点は、「行動の指針から見た十三夜の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "full_moon:inner", "心の状態から見た満月の深読み", "満月が巡るこの時期は、蒔いた種が実を結ぶという節目。心の状態の視点では、気持ちの揺れ方に表れる変化が出ます。満月という月相では、心の状態の傾向の手がかりとします。満月に入ると表には出にくい心の温度が表に出ます。満月なら成果や気持ちが満ちてあふれるでしょう。心の状態から見ると、満月らしい実感が心の状態に育ちます。満月なら、心の状態の面で静かに自分の気持ちを確かめるとき気づきがあります。満月であっても、心の状態に気分の波に振り回されやすい面が出たときは、満月の蒔いた種が実を結ぶことを意識すると、心の状態らしさが整います。満月は月の暦が一巡する中の一場面で、心の状態を映す通過点にすぎません。満月を意識しつつ、焦らずに心の状態の面で成果や気持ちが満ちてあふれることも、心の状態にとって満月の実感は支えになるでしょう。この月相の要点は、「心の状態から見た満月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "full_moon:action", "行動の指針から見た満月の深読み", "満月が巡るこの時期は、蒔いた種が実を結ぶという節目。行動の指針の視点では、日々の動き方に表れる変化が出ます。満月という月相では、行動の指針の傾向の手がかりとします。満月に入ると次に取るべき具体的な一手が表に出ます。満月なら成果や気持ちが満ちてあふれるでしょう。行動の指針から見ると、満月らしい実感が行動の指針に育ちます。満月なら、行動の指針の面で今日の予定を少し組み直すとき気づきがあります。満月であっても、行動の指針に勢いだけで動きすぎる面が出たときは、満月の蒔いた種が実を結ぶことを意識すると、行動の指針らしさが整います。満月は月の暦が一巡する中の一場面で、行動の指針を映す通過点にすぎません。満月を意識しつつ、焦らずに行動の指針の面で成果や気持ちが満ちてあふれることも、行動の指針にとって満月の実感は支えになるでしょう。この月相の要点は、「行動の指針から見た満月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "waning_gibbous:inner", "心の状態から見た更待月の深読み", "更待月が巡るこの時期は、実った成果を人と分かち合うという節目。心の状態の視点では、気持ちの揺れ方に表れる変化が出ます。更待月という月相では、心の状態の傾向の手がかりとします。更待月に入ると表には出にくい心の温度が表に出ます。更待月なら学びや恵みを周囲へ手渡すでしょう。心の状態から見ると、更待月らしい実感が心の状態に育ちます。更待月なら、心の状態の面で静かに自分の気持ちを確かめるとき気づきがあります。更待月であっても、心の状態に気分の波に振り回されやすい面が出たときは、更待月の実った成果を人と分かち合うことを意識すると、心の状態らしさが整います。更待月は月の暦が一巡する中の一場面で、心の状態を映す通過点にすぎません。更待月を意識しつつ、焦らずに心の状態の面で学びや恵みを周囲へ手渡すことも、心の状態にとって更待月の実感は支えになるでしょう。この月相の要点は、「心の状態から見た更待月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "waning_gibbous:action", "行動の指針から見た更待月の深読み", "更待月が巡るこの時期は、実った成果を人と分かち合うという節目。行動の指針の視点では、日々の動き方に表れる変化が出ます。更待月という月相では、行動の指針の傾向の手がかりとします。更待月に入ると次に取るべき具体的な一手が表に出ます。更待月なら学びや恵みを周囲へ手渡すでしょう。行動の指針から見ると、更待月らしい実感が行動の指針に育ちます。更待月なら、行動の指針の面で今日の予定を少し組み直すとき気づきがあります。更待月であっても、行動の指針に勢いだけで動きすぎる面が出たときは、更待月の実った成果を人と分かち合うことを意識すると、行動の指針らしさが整います。更待月は月の暦が一巡する中の一場面で、行動の指針を映す通過点にすぎません。更待月を意識しつつ、焦らずに行動の指針の面で学びや恵みを周囲へ手渡すことも、行動の指針にとって更待月の実感は支えになるでしょう。この月相の要点は、「行動の指針から見た更待月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "last_quarter:inner", "心の状態から見た下弦の月の深読み", "下弦の月が巡るこの時期は、役目を終えたものを手放すという節目。心の状態の視点では、気持ちの揺れ方に表れる変化が出ます。下弦の月という月相では、心の状態の傾向の手がかりとします。下弦の月に入ると表には出にくい心の温度が表に出ます。下弦の月なら不要な荷物をそっと下ろすでしょう。心の状態から見ると、下弦の月らしい実感が心の状態に育ちます。下弦の月なら、心の状態の面で静かに自分の気持ちを確かめるとき気づきがあります。下弦の月であっても、心の状態に気分の波に振り回されやすい面が出たときは、下弦の月の役目を終えたものを手放すことを意識すると、心の状態らしさが整います。下弦の月は月の暦が一巡する中の一場面で、心の状態を映す通過点にすぎません。下弦の月を意識しつつ、焦らずに心の状態の面で不要な荷物をそっと下ろすことも、心の状態にとって下弦の月の実感は支えになるでしょう。この月相の要点は、「心の状態から見た下弦の月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "last_quarter:action", "行動の指針から見た下弦の月の深読み", "下弦の月が巡るこの時期は、役目を終えたものを手放すという節目。行動の指針の視点では、日々の動き方に表れる変化が出ます。下弦の月という月相では、行動の指針の傾向の手がかりとします。下弦の月に入ると次に取るべき具体的な一手が表に出ます。下弦の月なら不要な荷物をそっと下ろすでしょう。行動の指針から見ると、下弦の月らしい実感が行動の指針に育ちます。下弦の月なら、行動の指針の面で今日の予定を少し組み直すとき気づきがあります。下弦の月であっても、行動の指針に勢いだけで動きすぎる面が出たときは、下弦の月の役目を終えたものを手放すことを意識すると、行動の指針らしさが整います。下弦の月は月の暦が一巡する中の一場面で、行動の指針を映す通過点にすぎません。下弦の月を意識しつつ、焦らずに行動の指針の面で不要な荷物をそっと下ろすことも、行動の指針にとって下弦の月の実感は支えになるでしょう。この月相の要点は、「行動の指針から見た下弦の月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "balsamic:inner", "心の状態から見た暁の月の深読み", "暁の月が巡るこの時期は、次の周期に備え静かに休むという節目。心の状態の視点では、気持ちの揺れ方に表れる変化が出ます。暁の月という月相では、心の状態の傾向の手がかりとします。暁の月に入ると表には出にくい心の温度が表に出ます。暁の月なら心身をゆるめて力を蓄えるでしょう。心の状態から見ると、暁の月らしい実感が心の状態に育ちます。暁の月なら、心の状態の面で静かに自分の気持ちを確かめるとき気づきがあります。暁の月であっても、心の状態に気分の波に振り回されやすい面が出たときは、暁の月の次の周期に備え静かに休むことを意識すると、心の状態らしさが整います。暁の月は月の暦が一巡する中の一場面で、心の状態を映す通過点にすぎません。暁の月を意識しつつ、焦らずに心の状態の面で心身をゆるめて力を蓄えることも、心の状態にとって暁の月の実感は支えになるでしょう。この月相の要点は、「心の状態から見た暁の月の深読み」として心に留めておいてください。"),
        new PremiumReadingEntry("月相・リターン", "balsamic:action", "行動の指針から見た暁の月の深読み", "暁の月が巡るこの時期は、次の周期に備え静かに休むという節目。行動の指針の視点では、日々の動き方に表れる変化が出ます。暁の月という月相では、行動の指針の傾向の手がかりとします。暁の月に入ると次に取るべき具体的な一手が表に出ます。暁の月なら心身をゆるめて力を蓄えるでしょう。行動の指針から見ると、暁の月らしい実感が行動の指針に育ちます。暁の月なら、行動の指針の面で今日の予定を少し組み直すとき気づきがあります。暁の月であっても、行動の指針に勢いだけで動きすぎる面が出たときは、暁の月の次の周期に備え静かに休むことを意識すると、行動の指針らしさが整います。暁の月は月の暦が一巡する中の一場面で、行動の指針を映す通過点にすぎません。暁の月を意識しつつ、焦らずに行動の指針の面で心身をゆるめて力を蓄えることも、行動の指針にとって暁の月の実感は支えになるでしょう。この月相の要点は、「行動の指針から見た暁の月の深読み」として心に留めておいてください。")
    ];
}
