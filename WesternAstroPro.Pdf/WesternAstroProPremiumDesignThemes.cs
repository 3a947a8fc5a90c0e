/*
 * Maps a theme id to a report theme by first searching two premium-only themes and then handing
 * any other id to the shared ReportDesignThemes.Resolve. The two themes are built once as static
 * properties and collected into PremiumOnly, which is the list Resolve searches. PremiumOnly's
 * initializer reads SeizaKon and KinariKin, so those two must stay declared above it; moved below,
 * the list would hold nulls and the lambda in Resolve would throw on t.Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FortuneKit.Pdf;
using WesternAstroPro.Application.Operations;

namespace WesternAstroPro.Pdf;

/// <summary>
/// WesternAstroPro 専用の配色テーマ（プレミアム版でのみ登場。フリー版は一切変更しない）。下層へは入れない。
/// 西洋占星術アプリの世界観に合わせ、星座を思わせる濃紺・深紫をベースにした配色を追加する。
/// </summary>
public static class WesternAstroProPremiumDesignThemes
{
    /// <summary>このソリューションは常にプレミアム版（無料版・買い切り版は別ソリューション）。</summary>
    private const bool IsPremiumBuild = true;

    public static ReportDesignTheme Resolve(string? id)
    {
        // The match ignores case, so "SEIZA-KON" and "seiza-kon" both select SeizaKon.
        var premium = PremiumOnly.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        if (premium is not null) return premium;

        // Ids matching neither premium theme, null included, pass through unchanged, so the shared
        // themes stay reachable from this one entry point.
        return ReportDesignThemes.Resolve(id);
    }

    /// <summary>【紺】星座紺（プレミアム・WesternAstroPro 専用）。濃紺をベースに金色の飾り線。</summary>
    public static ReportDesignTheme SeizaKon { get; } = new(
        WesternAstroProPremiumDesignThemeCatalog.SeizaKonId,
        WesternAstroProPremiumDesignThemeCatalog.SeizaKonDisplayName,
        new PdfPalette(
            Navy: "#1C2E52",       // メイン見出し（星座を思わせる深い群青）
            Enji: "#B08534",       // 三角帯・吉モチーフ・強調線（金色）
            Deep: "#2A4D8F",       // セクション見出し帯（やや明るい群青）
            Line: "#C9D0DE",
            Washi: "#EAEDF4",     // 表の薄塗り
            Ink: "#10182A",       // 本文
            SubInk: "#3A4560"),   // 補足
        "",
        "#F2F4FA",
        true);

    /// <summary>【きなり金】クリーム×金（プレミアム・WesternAstroPro 専用）。オフホワイトベースに金色の飾り線。</summary>
    public static ReportDesignTheme KinariKin { get; } = new(
        WesternAstroProPremiumDesignThemeCatalog.KinariKinId,
        WesternAstroProPremiumDesignThemeCatalog.KinariKinDisplayName,
        new PdfPalette(
            Navy: "#6B4E14",       // メイン見出し（深い金茶）
            Enji: "#B08534",       // 三角帯・吉モチーフ・強調線（金色）
            Deep: "#8C6A24",       // セクション見出し帯
            Line: "#E3D6B8",
            Washi: "#FBF7EE",
            Ink: "#2A2013",       // 本文
            SubInk: "#5C4E36"),
        "",
        "#FCF7EC",
        true);

    /// <summary>プレミアム専用テーマ（WesternAstroPro 専用として保持）。</summary>
    public static IReadOnlyList<ReportDesignTheme> PremiumOnly { get; } =
    [
        SeizaKon,
        KinariKin,
    ];
}
