/*
 * Turns a template choice, date, reference chart, colour theme and practitioner profile into a
 * sized WPF element tree for one social card, not yet hosted in any window. Build picks the three
 * theme brushes, asks SnsContentBuilder for the chosen template's data and lays it out with one of
 * the three template methods. It then wraps that content in a shrink-only Viewbox and stacks the
 * footer below it in a two-row grid. Every font size and gap, except the footer's, is a fraction
 * of the card width or height, so the same code serves square and story cards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FortuneKit.Application.Operations;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Application.Operations;
using WesternAstroPro.Presentation.ViewModels;

namespace WesternAstroPro.Desktop.Rendering;

/// <summary>
/// Builds the WPF visual tree for an SNS social card: the template content on top and a
/// brand footer below, coloured by the selected theme.
/// </summary>
public static class SnsCardElementBuilder
{
    /// <summary>
    /// Returns an element with a fixed Width and Height but no layout pass yet, so the caller must
    /// Measure and Arrange it before rendering. Only the monthly-transits template reads the
    /// reference chart; the moon card uses just the date and the zodiac card uses neither.
    /// </summary>
    public static FrameworkElement Build(
        NatalChart referenceChart,
        SnsCardTemplateKind template,
        DateOnly date,
        SnsCardColorThemeKind theme,
        FortuneKit.Application.Operations.PractitionerProfile profile,
        double width,
        double height)
    {
        var (background, foreground, muted) = ThemeColors(theme);

        var root = new Grid
        {
            Width = width,
            Height = height,
            Background = background
        };
        // Row 0 gets whatever height the Auto footer row leaves, so the footer is always shown in
        // full and the content absorbs any shortage.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Side padding is 7% of the width: on a 1080-wide card pad is 75.6, so the content columns
        // are 1080 − 2 × 75.6 = 928.8 units wide.
        var pad = width * 0.07;

        // Any template value other than the two named ones, including enum members added later,
        // falls back to the moon-of-the-day card.
        var content = WrapToFit(template switch
        {
            SnsCardTemplateKind.MonthlyTransits => BuildMonthlyTransits(
                SnsContentBuilder.BuildMonthlyTransits(referenceChart, date), foreground, muted, width, height, pad),
            SnsCardTemplateKind.ZodiacIntro => BuildZodiacIntro(
                SnsContentBuilder.BuildZodiacIntro(), foreground, muted, width, height, pad),
            _ => BuildMoonToday(
                SnsContentBuilder.BuildMoonToday(date), foreground, muted, width, height, pad)
        });
        Grid.SetRow(content, 0);
        root.Children.Add(content);

        var footer = BuildFooter(profile, foreground, muted, pad);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);

        return root;
    }

    /// <summary>
    /// Shrink-to-fit: if the content column ends up taller than the card area, this wrapper
    /// scales it down rather than letting the last rows bleed past the bottom edge. It never
    /// scales content up.
    /// </summary>
    private static Viewbox WrapToFit(FrameworkElement content)
    {
        // The Viewbox lets its child take its natural height. Uniform with DownOnly then scales by
        // the smaller of the width and height ratios, but only when that ratio is below 1, so the
        // aspect ratio is kept and short content stays at full size.
        return new Viewbox
        {
            Child = content,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
        };
    }

    /// <summary>
    /// Returns the background, main text and secondary text brushes. Any theme other than
    /// Navy and Kinari, including unknown values, gets the white-background set, and the
    /// Navy background comes from the branding profile's hex string.
    /// </summary>
    private static (Brush background, Brush foreground, Brush muted) ThemeColors(SnsCardColorThemeKind theme) =>
        theme switch
        {
            SnsCardColorThemeKind.Navy => (
                Brush(WesternAstroBranding.DefaultProfile.AccentColorHex),
                Brushes.White,
                Brush(185, 194, 208)),
            SnsCardColorThemeKind.Kinari => (
                Brush(243, 235, 221),
                Brush(31, 36, 48),
                Brush(124, 115, 99)),
            _ => (
                Brushes.White,
                Brush(31, 36, 48),
                Brush(107, 114, 128))
        };

    private static System.Windows.Media.SolidColorBrush Brush(byte r, byte g, byte b) =>
        new(System.Windows.Media.Color.FromRgb(r, g, b));

    /// <summary>
    /// Parses the colour string with WPF's ColorConverter. An unparseable string throws here
    /// instead of falling back to a default, which fails the whole card build.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex) =>
        new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    private static FrameworkElement BuildMoonToday(
        SnsMoonTodayCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        // The fixed width, card width minus both pads, keeps wrapped lines inside the padded area
        // and gives the Viewbox a stable width to scale against; the other two templates use the
        // same rule.
        var stack = new StackPanel { Width = width - pad * 2, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(Text($"{card.Date:yyyy年M月d日}の月星座と過ごし方", width * 0.042, muted, TextAlignment.Center));
        // The sign headline is the largest text on any card: 0.090 × 1080 = 97.2 units, against
        // about 45.4 for the date line above it.
        stack.Children.Add(Text("今日の月　" + card.MoonSignLabel, width * 0.090, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, height * 0.030, 0, 0)));
        stack.Children.Add(Text(card.MoonPhaseLabel, width * 0.050, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, height * 0.020, 0, 0)));
        stack.Children.Add(Text($"元素：{card.ElementLabel}　区分：{card.ModalityLabel}", width * 0.032, muted, TextAlignment.Center, margin: new Thickness(0, height * 0.020, 0, 0)));
        // Only this hint and the closing note wrap; the other lines are set to stay on one line.
        stack.Children.Add(Text(card.SignHint, width * 0.036, fg, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.050, 0, 0)));
        stack.Children.Add(Text("月は世の中全体の流れを映す天体です（個人の出生図によらない目安）。", width * 0.026, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.040, 0, 0)));
        return stack;
    }

    private static FrameworkElement BuildMonthlyTransits(
        SnsMonthlyTransitsCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        var stack = new StackPanel { Width = width - pad * 2, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(Text($"{card.Year}年{card.Month}月　今月の主要トランジット", width * 0.050, fg, TextAlignment.Center, bold: true));
        stack.Children.Add(Text("外惑星（木星〜冥王星）が結ぶ主なアスペクト", width * 0.026, muted, TextAlignment.Center, margin: new Thickness(0, height * 0.010, 0, height * 0.030)));

        // An empty row list shows one explanatory sentence in place of the table, so the card is
        // not left with only its headings.
        if (card.Rows.Count == 0)
        {
            stack.Children.Add(Text("この月に正確アスペクトが成立する主要トランジットはありません。", width * 0.036, fg, TextAlignment.Center, wrap: true));
        }
        else
        {
            // One grid row per transit, each holding a muted date label in column 0 and a bold
            // transit label in column 1.
            var grid = new Grid();
            for (var i = 0; i < card.Rows.Count; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition());
            }
            // Star weights of 0.6 : 2.2 split the 928.8-unit width into about 199 units for dates
            // and about 730 for transit labels.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });

            for (var i = 0; i < card.Rows.Count; i++)
            {
                var row = card.Rows[i];
                var dateText = Text(row.DateLabel, width * 0.036, muted, TextAlignment.Left);
                Grid.SetRow(dateText, i);
                Grid.SetColumn(dateText, 0);
                grid.Children.Add(dateText);

                var transitText = Text(row.TransitLabel, width * 0.038, fg, TextAlignment.Left, bold: true);
                Grid.SetRow(transitText, i);
                Grid.SetColumn(transitText, 1);
                grid.Children.Add(transitText);

                // Every row except the last gets a separator: a bottom-edge-only Border that
                // shares the row's cell and spans both columns, so the line runs along that row's
                // lower edge, inset by its margin.
                if (i < card.Rows.Count - 1)
                {
                    var separator = new Border
                    {
                        BorderBrush = muted,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Opacity = 0.3,
                        Margin = new Thickness(0, 6, 0, 6)
                    };
                    Grid.SetRow(separator, i);
                    Grid.SetColumnSpan(separator, 2);
                    grid.Children.Add(separator);
                }
            }
            stack.Children.Add(grid);
        }

        stack.Children.Add(Text("既存のトランジット計算（年間トランジット手帳と同じ絞り込み）をそのまま用いています。断定ではなく、1か月の過ごし方の参考としてご覧ください。", width * 0.024, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.030, 0, 0)));
        return stack;
    }

    private static FrameworkElement BuildZodiacIntro(
        SnsZodiacIntroCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        var stack = new StackPanel { Width = width - pad * 2, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(Text("12星座の紹介", width * 0.060, fg, TextAlignment.Center, bold: true));
        stack.Children.Add(Text("黄道12宮（サイン）の元素・区分と持ち味", width * 0.026, muted, TextAlignment.Center, margin: new Thickness(0, height * 0.010, 0, height * 0.030)));

        var grid = new Grid();
        for (var i = 0; i < card.Rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition());
        }
        // Weights of 0.8 : 2.6 give the sign column about 218.5 of the 928.8 units and leave the
        // rest for the hint text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.8, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.6, GridUnitType.Star) });

        for (var i = 0; i < card.Rows.Count; i++)
        {
            var row = card.Rows[i];
            var signText = Text(row.SignLabel, width * 0.032, fg, TextAlignment.Left, bold: true);
            Grid.SetRow(signText, i);
            Grid.SetColumn(signText, 0);
            grid.Children.Add(signText);

            var hintText = Text(row.Hint, width * 0.024, muted, TextAlignment.Left);
            Grid.SetRow(hintText, i);
            Grid.SetColumn(hintText, 1);
            grid.Children.Add(hintText);

            // These separators are fainter (0.25 opacity) and tighter (3-unit margins) than those
            // on the transit card.
            if (i < card.Rows.Count - 1)
            {
                var separator = new Border
                {
                    BorderBrush = muted,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Opacity = 0.25,
                    Margin = new Thickness(0, 3, 0, 3)
                };
                Grid.SetRow(separator, i);
                Grid.SetColumnSpan(separator, 2);
                grid.Children.Add(separator);
            }
        }
        stack.Children.Add(grid);
        return stack;
    }

    private static FrameworkElement BuildFooter(
        FortuneKit.Application.Operations.PractitionerProfile profile, Brush fg, Brush muted, double pad)
    {
        // The footer is padded left, right and bottom but not on top, so its rule sits directly
        // under the content row.
        var footer = new StackPanel { Margin = new Thickness(pad, 0, pad, pad) };
        // A Border with only a top edge serves as a full-width divider line, with 10 units of
        // space before the label.
        footer.Children.Add(new Border
        {
            BorderBrush = muted,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Opacity = 0.4,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // The brand appears alone when the practitioner name is null, empty or whitespace;
        // otherwise brand and name are joined by a full-width space.
        var label = string.IsNullOrWhiteSpace(profile.PractitionerName)
            ? profile.Brand
            : $"{profile.Brand}　{profile.PractitionerName}";
        // The footer font is a fixed 22 units, so it is the same size on square and story cards,
        // and it sits outside the Viewbox, so it is never scaled down.
        footer.Children.Add(Text(label, 22, fg, TextAlignment.Center, bold: true));
        return footer;
    }

    /// <summary>
    /// Every text line on a card is created here. FontSize is clamped to at least 10, so on a card
    /// narrower than about 417 units the 0.024 factor stops shrinking text. Stretch alignment lets
    /// TextAlignment centre text across the full column.
    /// </summary>
    private static TextBlock Text(
        string text, double fontSize, Brush foreground, TextAlignment alignment, bool bold = false, bool wrap = false,
        Thickness? margin = null) =>
        new()
        {
            Text = text,
            FontSize = Math.Max(10, fontSize),
            Foreground = foreground,
            TextAlignment = alignment,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = margin ?? new Thickness(0)
        };
}
