/*
 * Renders a natal chart wheel directly in OnRender, working outward-to-inward through concentric
 * radii that are all fractions of one outer radius. Every longitude goes through Polar with the
 * ascendant as reference, so the ascendant sits at the left and longitudes advance
 * counterclockwise. Drawing order matters because later drawing covers earlier: the degree ticks,
 * sign sectors and house cusps come first, then the angle labels, then the aspect lines. The
 * planets with their leader lines come after that, and last a white centre disc carrying the name
 * and settings text. Spread shifts planet display angles so glyphs do not overlap, while the short
 * tick still marks each true longitude.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Desktop.Controls;

/// <summary>
/// ホロスコープ盤を WPF の DrawingContext に直接描く。外周に星座記号、内側に室・角度・惑星・主要アスペクトを描く。
/// </summary>
public sealed class HoroscopeWheel : FrameworkElement
{
    private const string GlyphFont = "Segoe UI Symbol";
    private const string TextFont = "Segoe UI";

    public static readonly DependencyProperty ChartProperty =
        DependencyProperty.Register(nameof(Chart), typeof(NatalChart), typeof(HoroscopeWheel),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public NatalChart? Chart
    {
        get => (NatalChart?)GetValue(ChartProperty);
        set => SetValue(ChartProperty, value);
    }

    /// <summary>
    /// Indexed by sign number 0–11, the same index that is cast to ZodiacSign when the element
    /// colour is chosen.
    /// </summary>
    private static readonly string[] SignGlyphs = ["♈", "♉", "♊", "♋", "♌", "♍", "♎", "♏", "♐", "♑", "♒", "♓"];
    private static readonly Dictionary<string, string> PlanetGlyphs = new()
    {
        ["Sun"] = "☉", ["Moon"] = "☽", ["Mercury"] = "☿", ["Venus"] = "♀",
        ["Mars"] = "♂", ["Jupiter"] = "♃", ["Saturn"] = "♄", ["Uranus"] = "♅",
        ["Neptune"] = "♆", ["Pluto"] = "♇",
    };

    /// <summary>
    /// Brushes and pens are frozen once and shared by every instance and every render pass.
    /// </summary>
    private static readonly Brush Ink = Frozen("#1F2430");
    private static readonly Brush Muted = Frozen("#7A8294");
    private static readonly Brush Ring = Frozen("#3A4150");
    private static readonly Brush Retro = Frozen("#C0392B");
    private static readonly Pen RingPen = FrozenPen(Ring, 1.2);
    private static readonly Pen ThinPen = FrozenPen(Frozen("#D5D9E2"), 0.8);
    private static readonly Pen TickPen = FrozenPen(Frozen("#C8CDD8"), 0.7);
    private static readonly Pen LeaderPen = FrozenPen(Frozen("#B6BCC8"), 0.7);
    private static readonly Pen AnglePen = FrozenPen(Ink, 1.8);
    private static readonly Dictionary<Element, Brush> ElementBrush = new()
    {
        [Element.Fire] = Frozen("#C0392B"), [Element.Earth] = Frozen("#7E5A1E"),
        [Element.Air] = Frozen("#1F6FB2"), [Element.Water] = Frozen("#2C7A6B"),
    };

    public HoroscopeWheel()
    {
        MinWidth = 360;
        MinHeight = 360;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Unbounded layout falls back to 560. The result is always a square of the smaller side,
        // never under 360; for example, 800×500 available gives 500×500.
        var width = double.IsInfinity(availableSize.Width) ? 560 : availableSize.Width;
        var height = double.IsInfinity(availableSize.Height) ? 560 : availableSize.Height;
        var s = Math.Max(360, Math.Min(width, height));
        return new Size(s, s);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth <= 0 ? 560 : ActualWidth;
        var h = ActualHeight <= 0 ? 560 : ActualHeight;
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
        var chart = Chart;
        var cx = w / 2;
        var cy = h / 2;
        // Keeps an 8-pixel margin inside the smaller dimension, and every other radius is a
        // fraction of this value.
        var outer = Math.Min(w, h) / 2 - 8;
        // Passing PixelsPerDip to FormattedText keeps text sharp at the monitor's scaling.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        var rZodiacOuter = outer;             // 星座帯の外縁（盤の外枠と一致）
        var rZodiacInner = outer * 0.85;      // 星座帯の内縁（目盛りの基点）
        var rPlanetGlyph = outer * 0.705;     // 惑星記号の中心
        var rDegreeText = outer * 0.785;      // 度数テキストの中心
        var rHouseNumber = outer * 0.55;      // 室番号の中心
        var rInnerCircle = outer * 0.30;      // 内円（室の境界線の始点）
        var rInnerBand = outer * 0.44;        // アスペクト線の端点
        dc.DrawEllipse(null, RingPen, new Point(cx, cy), rZodiacOuter, rZodiacOuter);
        dc.DrawEllipse(null, RingPen, new Point(cx, cy), rZodiacInner, rZodiacInner);
        dc.DrawEllipse(null, ThinPen, new Point(cx, cy), rInnerCircle, rInnerCircle);

        // Without a chart, only the empty rings and a prompt are drawn.
        if (chart is null)
        {
            DrawText(dc, "鑑定を実行するとホロスコープが表示されます", new Point(cx, cy), Muted, 13, dpi, TextFont);
            return;
        }

        // A chart with no ascendant is rotated as if the ascendant were at 0°.
        var asc = chart.Ascendant?.Longitude ?? 0;
        // 円周状の目盛り。10° ごとに長い目盛り、5° ごとに中間、1° ごとに短い目盛り。
        for (int i = 0; i < 360; i++)
        {
            // Multiples of 30° are skipped because the sign boundary lines drawn below already
            // occupy them.
            if (i % 30 == 0) continue;
            // For example, at 20° the tick is 4% of the outer radius, at 25° it is 2.5%, and at
            // 23° it is 1.3%.
            var length = i % 10 == 0 ? outer * 0.040 : (i % 5 == 0 ? outer * 0.025 : outer * 0.013);
            dc.DrawLine(i % 10 == 0 ? RingPen : TickPen, Polar(cx, cy, rZodiacInner, i, asc), Polar(cx, cy, rZodiacInner + length, i, asc));
        }

        // 12 星座のセクター境界と星座記号。
        for (int i = 0; i < 12; i++)
        {
            // Sign i covers longitudes i·30 to i·30+30, so its glyph is placed at the midpoint,
            // +15°, halfway across the band.
            var sectorStart = i * 30.0;
            dc.DrawLine(RingPen, Polar(cx, cy, rZodiacInner, sectorStart, asc), Polar(cx, cy, rZodiacOuter, sectorStart, asc));
            var mid = Polar(cx, cy, (rZodiacInner + rZodiacOuter) / 2, sectorStart + 15, asc);
            DrawText(dc, SignGlyphs[i], mid, ElementBrush[WesternAstroGlossary.ElementOf((ZodiacSign)i)], outer * 0.06, dpi, GlyphFont);
        }

        // 室の境界線と番号（角の室は太線）。
        for (int i = 0; i < chart.Houses.Count; i++)
        {
            var cusp = chart.Houses[i].Longitude;
            // Indices 0, 3, 6 and 9 are the cusps of houses 1, 4, 7 and 10, which get the heavier
            // pen.
            var isAngular = i is 0 or 3 or 6 or 9;
            dc.DrawLine(isAngular ? AnglePen : ThinPen, Polar(cx, cy, rInnerCircle, cusp, asc), Polar(cx, cy, rZodiacInner, cusp, asc));
            var next = chart.Houses[(i + 1) % 12].Longitude;
            // Span measures the arc forward through 0°, so the number lands mid-house even across
            // the wrap. Cusp 350 with next 20 gives a span of 30 and a mid of 365, which
            // trigonometry treats as 5°.
            var sectorMid = cusp + Span(cusp, next) / 2;
            DrawText(dc, $"{i + 1}", Polar(cx, cy, rHouseNumber, sectorMid, asc), Muted, outer * 0.034, dpi, TextFont);
        }

        // ASC / MC / DSC / IC のラベル
        DrawAngleTag(dc, cx, cy, rZodiacOuter, asc, asc, "ASC", Ink, dpi);
        if (chart.Midheaven is not null) DrawAngleTag(dc, cx, cy, rZodiacOuter, chart.Midheaven.Longitude, asc, "MC", Ink, dpi);
        // DSC is always opposite ASC. MC and IC are drawn only when a midheaven exists.
        DrawAngleTag(dc, cx, cy, rZodiacOuter, asc + 180, asc, "DSC", Muted, dpi);
        if (chart.Midheaven is not null) DrawAngleTag(dc, cx, cy, rZodiacOuter, chart.Midheaven.Longitude + 180, asc, "IC", Muted, dpi);

        // Asc and MC are left out, so they get no planet glyph and cannot be aspect endpoints; any
        // aspect naming them is skipped below.
        var spaced = chart.Points.Where(p => p.Key is not "Asc" and not "MC").ToList();

        // アスペクト結線（内周・主要アスペクトのみ、角度別の色と破線）
        foreach (var a in chart.Aspects.Where(a => a.IsMajor && a.Type != AspectType.None))
        {
            var pa = spaced.FirstOrDefault(p => p.Key == a.PointA);
            var pb = spaced.FirstOrDefault(p => p.Key == a.PointB);
            if (pa is null || pb is null) continue;
            var (color, dashed) = AspectStyle(a.Type);
            // Stroke width grows with aspect strength: a strength of 55 adds 0.5 to the 0.7 base.
            var pen = new Pen(color, 0.7 + a.Strength / 110.0);
            pen.DashStyle = dashed ? new DashStyle(new[] { 3d, 2d }, 0) : DashStyles.Solid;
            // The pen is built per aspect because its width varies, and it is frozen before being
            // drawn.
            pen.Freeze();
            dc.DrawLine(pen, Polar(cx, cy, rInnerBand, pa.Longitude, asc), Polar(cx, cy, rInnerBand, pb.Longitude, asc));
        }

        // 惑星の配置（黄経の位置に短い目盛りを引き、重ならないようずらした位置まで引出線を引いて記号と度数を描く）。
        var spread = Spread(spaced.Select(p => p.Longitude).ToArray(), asc);
        // spread[i] is the display angle for spaced[i], matching by index.
        for (int i = 0; i < spaced.Count; i++)
        {
            var p = spaced[i];
            // This short tick stays at the true longitude, and the leader line then runs from its
            // inner end to the shifted glyph position.
            dc.DrawLine(RingPen, Polar(cx, cy, rZodiacInner, p.Longitude, asc), Polar(cx, cy, rZodiacInner - outer * 0.022, p.Longitude, asc));
            dc.DrawLine(LeaderPen, Polar(cx, cy, rZodiacInner - outer * 0.022, p.Longitude, asc), Polar(cx, cy, rPlanetGlyph + outer * 0.03, spread[i], asc));

            // A key with no known glyph is drawn as its own text.
            var glyph = PlanetGlyphs.GetValueOrDefault(p.Key, p.Key);
            var planetPos = Polar(cx, cy, rPlanetGlyph, spread[i], asc);
            DrawText(dc, glyph, planetPos, p.Retrograde ? Retro : Ink, outer * 0.058, dpi, GlyphFont);

            // The degree is truncated, not rounded, so 12.9° shows as "12°". A retrograde point
            // also gets an "R" and the retrograde colour.
            var degreeText = $"{(int)p.DegreeInSign}°{(p.Retrograde ? "R" : "")}";
            var degreePos = Polar(cx, cy, rDegreeText, spread[i], asc);
            DrawText(dc, degreeText, degreePos, Muted, outer * 0.031, dpi, TextFont);
        }

        // チャートの中心部
        dc.DrawEllipse(Brushes.White, ThinPen, new Point(cx, cy), outer * 0.205, outer * 0.205);
        // The disc drawn just before this covers the inner ends of the house lines, so the centre
        // text sits on white.
        DrawText(dc, ShortName(chart.Input.Name), new Point(cx, cy - outer * 0.055), Ink, outer * 0.046, dpi, TextFont, bold: true);
        DrawText(dc, Trunc(chart.RulesetName, 16), new Point(cx, cy + outer * 0.005), Muted, outer * 0.032, dpi, TextFont);
        // Only the text before the first full-width opening parenthesis of the zodiac name is
        // kept.
        DrawText(dc, $"{WesternAstroGlossary.ZodiacTypeJa(chart.Settings.Zodiac).Split('（')[0]} / {WesternAstroGlossary.HouseSystemJa(chart.HouseSystemUsed)}", new Point(cx, cy + outer * 0.062), Muted, outer * 0.030, dpi, TextFont);
    }

    /// <summary>惑星記号が最小間隔未満で重ならないよう表示角度をずらす。</summary>
    private static double[] Spread(IReadOnlyList<double> lons, double asc, double minSep = 9)
    {
        var count = lons.Count;
        var result = new double[count];
        if (count == 0) return result;
        // Points are ordered by angle measured from the ascendant, in the range 0–360, so the
        // first and last are the ones on either side of the ascendant.
        var order = Enumerable.Range(0, count).OrderBy(i => Norm(lons[i] - asc)).ToArray();
        var sorted = order.Select(i => Norm(lons[i] - asc)).ToArray();
        // Forward pass: any point closer than minSep to its predecessor is pushed to exactly
        // minSep past it. Relative angles 0, 3 and 5 become 0, 9 and 18, and the push can run past
        // 360.
        for (int i = 1; i < count; i++)
            if (sorted[i] - sorted[i - 1] < minSep) sorted[i] = sorted[i - 1] + minSep;
        // This checks the gap across the ascendant, from the last point back round to the first.
        // When that gap is under minSep, the last point is pulled back to minSep before the first
        // one's place a turn later, and the loop walks back from the end and moves an earlier
        // point to minSep before its successor wherever the gap between them is under minSep.
        if (count > 1 && sorted[0] + 360 - sorted[count - 1] < minSep)
        {
            sorted[count - 1] = sorted[0] + 360 - minSep;
            for (int i = count - 1; i >= 1; i--)
                if (sorted[i] - sorted[i - 1] < minSep) sorted[i - 1] = sorted[i] - minSep;
        }
        // The ascendant is added back and the results are written to the original indices, so
        // callers keep their input order.
        for (int i = 0; i < count; i++) result[order[i]] = asc + sorted[i];
        return result;
    }

    private static (Brush Brush, bool Dashed) AspectStyle(AspectType t) => t switch
    {
        AspectType.Conjunction => (Frozen("#C0392B"), false),
        AspectType.Opposition => (Frozen("#C0392B"), false),
        AspectType.Trine => (Frozen("#1F6FB2"), false),
        AspectType.Square => (Frozen("#2C7A6B"), true),
        _ => (Frozen("#9AA0AC"), true),
    };

    /// <summary>黄経を盤上の座標に変換する（ASC が左端の 180° に来る）。</summary>
    private static Point Polar(double cx, double cy, double r, double lon, double asc)
    {
        // Adding 180 puts lon = asc at the left edge. Subtracting the sine flips the screen's
        // downward y axis, so lon = asc + 90 maps to 270° and lands directly below the centre.
        var rad = (180 + (lon - asc)) * Math.PI / 180;
        return new Point(cx + r * Math.Cos(rad), cy - r * Math.Sin(rad));
    }

    /// <summary>
    /// Maps any angle into [0, 360): −30 becomes 330.
    /// </summary>
    private static double Norm(double v) { var m = v % 360; return m < 0 ? m + 360 : m; }
    /// <summary>
    /// Forward arc from one angle to the next: Span(350, 20) is 30 and Span(20, 350) is 330.
    /// </summary>
    private static double Span(double from, double to) { var d = (to - from) % 360; return d < 0 ? d + 360 : d; }

    // ASC / MC / DSC / IC のラベルを太字で描く。
    private void DrawAngleTag(DrawingContext dc, double cx, double cy, double r, double lon, double asc, string text, Brush brush, double dpi) =>
        DrawText(dc, text, Polar(cx, cy, r + r * 0.06, lon, asc), brush, r * 0.044, dpi, TextFont, bold: true);

    private void DrawText(DrawingContext dc, string text, Point center, Brush brush, double size, double dpi,
        string fontFamily, bool bold = false)
    {
        // Font size is floored at 7 so tiny wheels still produce readable text.
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(fontFamily), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            Math.Max(7, size), brush, dpi);
        // Subtracting half the measured width and height centres the text on the given point, not
        // on its top-left corner.
        dc.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - ft.Height / 2));
    }

    private static string ShortName(string name)
    {
        // A blank name is replaced by a placeholder; otherwise the name is trimmed, and either way
        // it is cut to 10 characters.
        var n = string.IsNullOrWhiteSpace(name) ? "ご相談者" : name.Trim();
        return n.Length > 10 ? n[..10] : n;
    }

    private static string Trunc(string s, int max) => s.Length > max ? s[..max] : s;

    /// <summary>
    /// Both helpers freeze what they create, which makes the shared static pens and brushes
    /// read-only.
    /// </summary>
    private static Pen FrozenPen(Brush b, double t) { var p = new Pen(b, t); p.Freeze(); return p; }
    private static Brush Frozen(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
}
