/*
 * Rules the reading rests on: which theme a request resolves to and which label it keeps, and the
 * element and modality balance read from the chart's own counts.
 */
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Text;
using static WesternAstroPro.Core.Domain.WesternAstroGlossary;

namespace WesternAstroPro.Tests.Text;

[Collection("PremiumReadingLibrary")]
public sealed class ReadingRuleTests
{
    [Theory]
    [InlineData("相性鑑定", "相性鑑定", "総合")]               // no known theme inside: the general reading
    [InlineData("", "総合鑑定", "総合")]                      // blank: the default label
    [InlineData("転職と仕事の相談", "転職と仕事の相談", "仕事")] // several: the first in KnownThemes wins
    public void Request_resolves_to_the_first_known_theme_it_contains_and_keeps_its_own_label(string request, string label, string theme)
    {
        var text = Readings.Generate(Readings.Chart(), request, premium: false);

        Assert.Contains($"【総論（{label}）】", text);
        var pointLines = Readings.Section(text, $"テーマ別の深掘り（{label}）").Where(l => l.StartsWith('・') && !l.StartsWith("・第")).ToList();
        Assert.Equal(ReadingMaster.ThemePoints(theme).Length, pointLines.Count);
        foreach (var point in ReadingMaster.ThemePoints(theme))
            Assert.Contains(pointLines, l => l.StartsWith($"・{ReadingMaster.PointForTheme(point, theme)}。{PointJa(point)}は"));
    }

    [Fact]
    public void Balance_names_the_charts_strongest_and_weakest_element_and_strongest_modality()
    {
        var chart = Readings.Chart();
        var lines = Readings.Section(Readings.Generate(chart, "総合", premium: false), "四元素と三モード");

        var elements = chart.Balance.Elements.OrderBy(kv => kv.Value).ToList();
        var modality = chart.Balance.Modalities.MaxBy(kv => kv.Value).Key;
        Assert.Contains(string.Join("　", Enum.GetValues<Element>().Select(e => $"{ElementJa(e)}{chart.Balance.Elements[e]}")), lines[0]);
        Assert.Equal($"最も強いのは{ElementJa(elements[^1].Key)}で、{ReadingMaster.ElementDominance(elements[^1].Key)}。" +
                     $"一方で{ElementJa(elements[0].Key)}は控えめで、{ReadingMaster.ElementLack(elements[0].Key)}。", lines[1]);
        Assert.StartsWith($"強いモード（三性質）は{ModalityJa(modality)}で、{ReadingMaster.ModalityDominance(modality)}。", lines[3]);
    }
}
