/*
 * Generates reading texts for the Text tests with the generator the desktop app registers, on
 * charts from Core's engine, and splits a text into its 【…】 sections the way the PDF and the
 * cockpit read it. PremiumReadingLibrary.Enabled is process-wide: every Text test class joins the
 * "PremiumReadingLibrary" collection, and Generate restores the flag it sets.
 */
using System.Text.RegularExpressions;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Tests.Core;
using WesternAstroPro.Text;
using WesternAstroPro.Text.Library;

namespace WesternAstroPro.Tests.Text;

internal static class Readings
{
    /// <summary>1985-06-15 09:30 in Tokyo: Sun Gemini, Moon Taurus, Asc Leo.</summary>
    public static NatalChart Chart() => Charts.Calculate(Charts.Birth(1985, 6, 15, 9, 30));

    public static string Generate(NatalChart chart, string theme, bool premium) =>
        WithPremium(premium, () => new ProfessionalReadingTextGenerator().Generate(chart, theme));

    public static T WithPremium<T>(bool premium, Func<T> run)
    {
        var was = PremiumReadingLibrary.Enabled;
        PremiumReadingLibrary.Enabled = premium;
        try { return run(); }
        finally { PremiumReadingLibrary.Enabled = was; }
    }

    /// <summary>Heading (without 【】) and body lines of each section, in order.</summary>
    public static List<(string Heading, string[] Lines)> Sections(string text) =>
        Regex.Split(text.Replace("\r\n", "\n"), @"^【", RegexOptions.Multiline).Where(s => s.Length > 0)
            .Select(s => s.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            .Select(l => (l[0][..l[0].IndexOf('】')], l[1..])).ToList();

    public static string[] Section(string text, string keyword) => Sections(text).Single(s => s.Heading.Contains(keyword)).Lines;
}
