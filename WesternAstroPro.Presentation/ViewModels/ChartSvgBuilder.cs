/*
 * Renders four independent SVG strings from precomputed chart values: a wheel, element and
 * modality bars, a major-aspect list and a planet-by-month transit grid. The wheel parts share
 * Polar, which rotates ecliptic longitudes so the ascendant sits at the left. Coordinates pass
 * through F and dynamic text through Esc, so the markup uses dot decimals and escaped characters;
 * nothing is cached between calls.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Presentation.Models;

namespace WesternAstroPro.Presentation.ViewModels;

/// <summary>
/// ホイール形式（円・12サインセグメント・ハウス境界線・主要アスペクト線）と、
/// 「エレメント／クオリティのバランス」「アスペクトの強さ」「トランジット強度グラフ」を SVG で組み立てる。
/// すべて <c>presenter.Chart</c> などプレゼンターが持つ計算済みの値から導出する。
/// </summary>
public static class ChartSvgBuilder
{
    private const string Ink = "#1A1410";
    private const string Navy = "#2A4D8F";
    private const string Line = "#D5D9E2";
    private const string Soft = "#F3F5FA";
    private const string Hard = "#C0392B";      // 強（Hard）アスペクト
    private const string SoftAspect = "#1F6FB2"; // 和（Soft）アスペクト

    /// <summary>ホイール／分布／アスペクト／トランジット強度の4ビューをこの順で返す。</summary>
    public static IReadOnlyList<string> Build(WesternChartPresenter presenter)
    {
        return new List<string>
        {
            WheelSvg(presenter.Chart),
            BalanceSvg(presenter),
            AspectSvg(presenter.Chart),
            TransitStrengthGraphSvg(presenter.TransitStrengthGraph),
        };
    }

    public static string WheelSvg(NatalChart chart)
    {
        const double cx = 220, cy = 220;
        // Without an ascendant the rotation falls back to 0, so 0° of the first sign is drawn at
        // the left edge instead.
        var asc = chart.Ascendant?.Longitude ?? 0d;
        var sb = new StringBuilder();
        // The ASC and MC labels sit at radius 220, on the canvas edge, so the view box reaches 20
        // past it on every side.
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='{F(-20)} {F(-20)} {F(480)} {F(480)}' font-family='serif'>");

        // 同心円グリッド
        sb.Append($"<circle cx='{F(cx)}' cy='{F(cy)}' r='{F(210)}' fill='#FFFFFF' stroke='{Ink}' stroke-width='1.5'/>");
        // Radii 210 and 176 bound the sign band, house lines span 176 down to 108, and aspect
        // lines end on the 108 circle; planet dots sit between at 150, 133 or 116.
        sb.Append($"<circle cx='{F(cx)}' cy='{F(cy)}' r='{F(176)}' fill='none' stroke='{Ink}' stroke-width='1'/>");
        sb.Append($"<circle cx='{F(cx)}' cy='{F(cy)}' r='{F(120)}' fill='none' stroke='{Line}' stroke-width='1'/>");
        sb.Append($"<circle cx='{F(cx)}' cy='{F(cy)}' r='{F(108)}' fill='{Soft}' stroke='{Line}' stroke-width='1'/>");

        // 12サインセグメントの境界線＋記号文字（0° 起点、ASC を左端に置く）
        for (var k = 0; k < 12; k++)
        {
            // Boundaries fall at fixed multiples of 30°, and each label goes 15° further at radius
            // 193, the middle of the band; casting k to ZodiacSign ties sign order to the enum's
            // numbering from 0.
            var lon = k * 30d;
            var (ix1, iy1) = Polar(cx, cy, 176, lon, asc);
            var (ix2, iy2) = Polar(cx, cy, 210, lon, asc);
            sb.Append($"<line x1='{F(ix1)}' y1='{F(iy1)}' x2='{F(ix2)}' y2='{F(iy2)}' stroke='{Ink}' stroke-width='0.8'/>");

            var (tx, ty) = Polar(cx, cy, 193, k * 30d + 15d, asc);
            sb.Append($"<text x='{F(tx)}' y='{F(ty + 4)}' text-anchor='middle' font-size='12' fill='{Navy}'>{Esc(WesternAstroGlossary.SignShort((ZodiacSign)k))}</text>");
        }

        // ハウス境界線＋番号（チャートのハウス尖点の位置）
        for (var h = 0; h < chart.Houses.Count; h++)
        {
            var cusp = chart.Houses[h].Longitude;
            var (hx1, hy1) = Polar(cx, cy, 108, cusp, asc);
            var (hx2, hy2) = Polar(cx, cy, 176, cusp, asc);
            // Cusps at index 0, 3, 6 and 9 get a darker, thicker line, which relies on Houses
            // listing cusps from the first house onward.
            var angular = h is 0 or 3 or 6 or 9; // ASC／IC／DES／MC の尖点
            sb.Append($"<line x1='{F(hx1)}' y1='{F(hy1)}' x2='{F(hx2)}' y2='{F(hy2)}' stroke='{(angular ? Ink : Line)}' stroke-width='{(angular ? "1.4" : "0.8")}'/>");

            // The number sits at half the forward arc to the next cusp, wrapping from the twelfth
            // back to the first: for cusp 350° and next 20°, ForwardArc gives 30, so the number goes at
            // 365°, which Polar draws where 5° would be.
            var next = chart.Houses[(h + 1) % 12].Longitude;
            var mid = cusp + ForwardArc(cusp, next) / 2d;
            var (nx, ny) = Polar(cx, cy, 106, mid, asc);
            sb.Append($"<text x='{F(nx)}' y='{F(ny + 4)}' text-anchor='middle' font-size='10' fill='#8893A6'>{h + 1}</text>");
        }

        // ASC／MC 表示ラベル
        AngleLabel(sb, cx, cy, 210, asc, asc, "ASC");
        if (chart.Midheaven is not null)
        {
            AngleLabel(sb, cx, cy, 210, chart.Midheaven.Longitude, asc, "MC");
        }

        // Angle points are left out, so they get no marker, and an aspect naming Asc or MC finds
        // no match below and draws no line.
        var major = chart.Points.Where(p => p.Key is not ("Asc" or "MC")).ToList();

        // 主要アスペクト線（内円上の位置を結ぶ）
        foreach (var aspect in chart.Aspects.Where(a => a.IsMajor))
        {
            var a = major.FirstOrDefault(p => p.Key == aspect.PointA);
            var b = major.FirstOrDefault(p => p.Key == aspect.PointB);
            if (a is null || b is null) continue;
            var (ax, ay) = Polar(cx, cy, 108, a.Longitude, asc);
            var (bx, by) = Polar(cx, cy, 108, b.Longitude, asc);
            // Square and opposition use the hard colour, conjunction its own colour, and every
            // other major type the soft colour.
            var stroke = aspect.Type is AspectType.Square or AspectType.Opposition ? Hard
                : aspect.Type == AspectType.Conjunction ? "#7A6A2A" : SoftAspect;
            // Stronger aspects draw more opaque: strength 80 gives 0.25 + 0.4 = 0.65, and the
            // clamp holds any strength between 0.2 and 0.85.
            var opacity = Math.Clamp(0.25 + (aspect.Strength / 200d), 0.2, 0.85);
            sb.Append($"<line x1='{F(ax)}' y1='{F(ay)}' x2='{F(bx)}' y2='{F(by)}' stroke='{stroke}' stroke-width='1' stroke-opacity='{F(opacity)}'/>");
        }

        // 天体マーカー＋ラベル（近接回避で段をずらす）
        var sorted = major.OrderBy(p => p.Longitude).ToList();
        double prev = -99;
        var tier = 0;
        foreach (var point in sorted)
        {
            // Points come in longitude order; each one within 8° of the one before moves one tier
            // inward, cycling 0, 1, 2, 0, so a tight cluster stacks at radii 150, 133 and 116.
            // Only the previous point is compared, and prev starting at -99 puts the first point
            // at tier 0.
            tier = Math.Abs(point.Longitude - prev) < 8 ? (tier + 1) % 3 : 0;
            prev = point.Longitude;
            var r = 150 - (tier * 17);
            var (px, py) = Polar(cx, cy, r, point.Longitude, asc);
            var (lx, ly) = Polar(cx, cy, 172, point.Longitude, asc);
            sb.Append($"<circle cx='{F(px)}' cy='{F(py)}' r='3' fill='{(point.Retrograde ? Hard : Ink)}'/>");
            sb.Append($"<text x='{F(lx)}' y='{F(ly + 3)}' text-anchor='middle' font-size='11' font-weight='bold' fill='{Ink}'>{Esc(WesternAstroGlossary.PointShort(point.Key))}</text>");
            // The cast truncates, so 17.9° in the sign shows as 17; retrograde points add R and
            // get the hard-colour dot.
            sb.Append($"<text x='{F(px)}' y='{F(py - 6)}' text-anchor='middle' font-size='8' fill='#6B7280'>{(int)point.DegreeInSign}{(point.Retrograde ? "R" : "")}</text>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string BalanceSvg(WesternChartPresenter presenter)
    {
        // エレメント棒とクオリティ棒をそのまま図示する。
        var rows = presenter.ElementBars.Concat(presenter.ModalityBars).ToList();
        const double barWidth = 300;
        // The height is 34 for the title band, 30 per bar row and 18 below, so seven rows give 34
        // + 210 + 18 = 262.
        var height = 34 + (rows.Count * 30) + 18;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(440)} {F(height)}' font-family='serif'>");
        sb.Append($"<text x='14' y='22' font-size='14' font-weight='bold' fill='{Ink}'>エレメント・バランス／クオリティ</text>");
        double y = 34;
        foreach (var bar in rows)
        {
            sb.Append($"<text x='14' y='{F(y + 15)}' font-size='12' fill='{Ink}'>{Esc(bar.Label)}</text>");
            sb.Append($"<rect x='{F(40 + 16)}' y='{F(y + 4)}' width='{F(barWidth)}' height='16' fill='{Soft}' stroke='{Line}' stroke-width='0.6'/>");
            // Ratio scales the 300-wide track, and the 2-unit minimum keeps a sliver visible when
            // Ratio is 0.
            var width = Math.Max(2, barWidth * bar.Ratio);
            sb.Append($"<rect x='{F(40 + 16)}' y='{F(y + 4)}' width='{F(width)}' height='16' fill='{Esc(bar.Accent)}'/>");
            sb.Append($"<text x='{F(40 + 16 + barWidth + 8)}' y='{F(y + 16)}' font-size='11' fill='{Ink}'>{bar.Count}</text>");
            y += 30;
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string AspectSvg(NatalChart chart)
    {
        // Only the first 12 major aspects, in the chart's own order, are listed.
        var majors = chart.Aspects.Where(a => a.IsMajor).Take(12).ToList();
        // Max keeps room for one row when there are none, which is where the empty-state message
        // at y 50 goes; five aspects give 34 + 110 + 16 = 160.
        var height = 34 + (Math.Max(1, majors.Count) * 22) + 16;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(440)} {F(height)}' font-family='serif'>");
        sb.Append($"<text x='14' y='22' font-size='14' font-weight='bold' fill='{Ink}'>主要アスペクト</text>");
        if (majors.Count == 0)
        {
            sb.Append($"<text x='14' y='{F(50)}' font-size='12' fill='#6B7280'>主要アスペクトは検出されませんでした。</text>");
        }

        double y = 34;
        foreach (var aspect in majors)
        {
            var hard = aspect.Type is AspectType.Square or AspectType.Opposition;
            var label = $"{WesternAstroGlossary.PointShort(aspect.PointA)}-{WesternAstroGlossary.PointShort(aspect.PointB)}　{WesternAstroGlossary.AspectJa(aspect.Type)}　{aspect.Orb:F1}°";
            sb.Append($"<circle cx='{F(20)}' cy='{F(y + 8)}' r='4' fill='{(hard ? Hard : SoftAspect)}'/>");
            sb.Append($"<text x='{F(32)}' y='{F(y + 12)}' font-size='11' fill='{Ink}'>{Esc(label)}</text>");
            // Strength maps linearly onto the 80-wide track, so a strength of 50 fills 40 units.
            var width = 80 * (aspect.Strength / 100d);
            sb.Append($"<rect x='320' y='{F(y + 3)}' width='80' height='10' fill='{Soft}' stroke='{Line}' stroke-width='0.5'/>");
            sb.Append($"<rect x='320' y='{F(y + 3)}' width='{F(width)}' height='10' fill='{(hard ? Hard : SoftAspect)}'/>");
            y += 22;
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// 「トランジット強度グラフ」— 外惑星×月次の強度ヒートマップ。<see cref="TransitStrengthGraphData.Planets"/> の各行 ×
    /// <see cref="TransitStrengthGraphData.MonthLabels"/> の月次セルを、正確（Exact）／接近（Approaching）／離反（Separating）／なし の
    /// 4段階の色と不透明度で塗る。セルが無い月は「なし」として描く。
    /// </summary>
    public static string TransitStrengthGraphSvg(TransitStrengthGraphData data)
    {
        const double labelColWidth = 76, rowHeight = 26, legendRowHeight = 24;
        // Max(1, …) keeps the canvas non-empty when either list is empty; the loops still use the
        // real counts, so an empty list draws no cells.
        var monthCount = Math.Max(1, data.MonthLabels.Count);
        var planetCount = Math.Max(1, data.Planets.Count);
        const double cellWidth = 30, outerPad = 12;
        // Twelve months give a width of 76 + 360 + 12 = 448 units.
        var width = labelColWidth + (monthCount * cellWidth) + outerPad;
        const double titleHeight = 42;
        var bodyHeight = titleHeight + (planetCount * rowHeight) + 22;
        var height = bodyHeight + legendRowHeight + 18;

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='serif'>");
        sb.Append($"<text x='4' y='18' font-size='13' font-weight='bold' fill='{Ink}'>トランジット強度グラフ（外惑星×月次）</text>");

        // 月ラベル見出し
        for (var m = 0; m < data.MonthLabels.Count; m++)
        {
            var cx = labelColWidth + (m * cellWidth) + (cellWidth / 2);
            sb.Append($"<text x='{F(cx)}' y='{F(titleHeight - 10)}' text-anchor='middle' font-size='9' fill='#6B7280'>{Esc(data.MonthLabels[m])}</text>");
        }

        // 外惑星行
        for (var r = 0; r < data.Planets.Count; r++)
        {
            var (planetKey, planetLabel) = data.Planets[r];
            var rowTop = titleHeight + (r * rowHeight);
            sb.Append($"<text x='2' y='{F(rowTop + (rowHeight / 2) + 4)}' font-size='11' fill='{Ink}'>{Esc(planetLabel)}</text>");
            for (var m = 0; m < data.MonthLabels.Count; m++)
            {
                // A month with no cell for this planet is drawn with the None swatch rather than
                // skipped, so every row has one box per month label.
                var cell = data.Find(planetKey, m);
                var phase = cell?.Phase ?? TransitStrengthPhase.None;
                var (fill, opacity) = SwatchFor(phase);
                var cx = labelColWidth + (m * cellWidth);
                sb.Append($"<rect x='{F(cx + 1)}' y='{F(rowTop + 3)}' width='{F(cellWidth - 2)}' height='{F(rowHeight - 6)}' fill='{fill}' fill-opacity='{F(opacity)}' stroke='{Line}' stroke-width='0.5'/>");
            }
        }

        // 凡例
        var legendTop = titleHeight + (planetCount * rowHeight) + 16;
        AppendLegendSwatch(sb, labelColWidth, legendTop, TransitStrengthPhase.Exact, "正確");
        AppendLegendSwatch(sb, labelColWidth + 90, legendTop, TransitStrengthPhase.Approaching, "接近");
        AppendLegendSwatch(sb, labelColWidth + 180, legendTop, TransitStrengthPhase.Separating, "離反");
        AppendLegendSwatch(sb, labelColWidth + 270, legendTop, TransitStrengthPhase.None, "なし");
        sb.Append($"<text x='4' y='{F(legendTop + legendRowHeight - 2)}' font-size='8.5' fill='{Navy}'>独自の可視化であり、特定流派固有の図法ではありません。トランジット・カレンダー（既存機能）の集計に基づく参考値です。</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>4段階の強度を色と不透明度に写す。正確＝赤系 #C0392B／接近・離反＝青系 #1F6FB2 の不透明度違い。</summary>
    private static (string Fill, double Opacity) SwatchFor(TransitStrengthPhase phase)
    {
        // The grid and the legend both read their colours here, so they always match; any phase
        // not listed, None included, falls to the pale default.
        return phase switch
        {
            TransitStrengthPhase.Exact => (Hard, 0.85),
            TransitStrengthPhase.Approaching => (SoftAspect, 0.45),
            TransitStrengthPhase.Separating => (SoftAspect, 0.22),
            _ => (Line, 0.35),
        };
    }

    private static void AppendLegendSwatch(StringBuilder sb, double x, double y, TransitStrengthPhase phase, string label)
    {
        var (fill, opacity) = SwatchFor(phase);
        sb.Append($"<rect x='{F(x)}' y='{F(y - 10)}' width='14' height='14' fill='{fill}' fill-opacity='{F(opacity)}' stroke='{Line}' stroke-width='0.5'/>");
        sb.Append($"<text x='{F(x + 18)}' y='{F(y + 1)}' font-size='9' fill='{Ink}'>{Esc(label)}</text>");
    }

    private static void AngleLabel(StringBuilder sb, double cx, double cy, double r, double lon, double asc, string text)
    {
        var (px, py) = Polar(cx, cy, r + 10, lon, asc);
        sb.Append($"<text x='{F(px)}' y='{F(py + 3)}' text-anchor='middle' font-size='10' font-weight='bold' fill='{Navy}'>{Esc(text)}</text>");
    }

    /// <summary>ASC を左端に置く極座標系（SVG の y軸反転込み）。</summary>
    private static (double X, double Y) Polar(double cx, double cy, double r, double lon, double asc)
    {
        // Longitude is measured from the ascendant and offset by 180°, and y is subtracted because
        // SVG y grows downward. A longitude equal to asc lands at (cx - r, cy), and 90° past it
        // lands directly below the centre.
        var theta = (180d + (lon - asc)) * Math.PI / 180d;
        return (cx + (r * Math.Cos(theta)), cy - (r * Math.Sin(theta)));
    }

    private static double ForwardArc(double from, double to)
    {
        // Gives the forward arc from 'from' to 'to' in the range 0 up to 360; C# % keeps the
        // dividend's sign, so a negative remainder is lifted by 360.
        var d = (to - from) % 360d;
        if (d < 0) d += 360d;
        return d;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, and 0.## drops trailing zeros: 176.0
    /// becomes 176 and 3.14159 becomes 3.14.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The ampersand is replaced first so the entities added after it are not escaped again; the
    /// apostrophe matters because every attribute here is single-quoted.
    /// </summary>
    private static string Esc(string s) => s
        .Replace("&", "&amp;")
        .Replace("<", "&lt;")
        .Replace(">", "&gt;")
        .Replace("'", "&#39;");
}
