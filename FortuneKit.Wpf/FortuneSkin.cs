/*
 * The FortuneKit look of a WPF program: the WPF-UI light theme and control styles merged into the
 * application's resources (added when App.xaml does not merge them already). IsActive tells the
 * program that the skin is on, so it can lay its accent colour over it.
 */
using Wpf.Ui.Appearance;
using Wpf.Ui.Markup;

namespace FortuneKit.Wpf;

/// <summary>製品共通のスキン（WPF-UI のテーマとコントロール）。</summary>
public static class FortuneSkin
{
    public static bool IsActive { get; private set; }

    public static void Apply(System.Windows.Application app)
    {
        var merged = app.Resources.MergedDictionaries;
        if (!merged.OfType<ThemesDictionary>().Any()) merged.Add(new ThemesDictionary { Theme = ApplicationTheme.Light });
        if (!merged.OfType<ControlsDictionary>().Any()) merged.Add(new ControlsDictionary());
        IsActive = true;
    }
}
