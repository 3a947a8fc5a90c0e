/*
 * Builds the reading use case the way the desktop app registers it: the JSON user rule-set store
 * (here in a temporary folder), the default catalog over it and the calculation engine. The text
 * generator is a fake that names the theme and the chart's rule set, since the real one belongs
 * to the text part.
 */
using FortuneKit.Domain;
using WesternAstroPro.Application.Readings;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Core.Services;
using WesternAstroPro.Rulesets;

namespace WesternAstroPro.Tests.Application;

internal sealed class Readings : IDisposable
{
    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wap-app-" + Guid.NewGuid().ToString("N"))).FullName;

    public JsonUserRuleSetStore Store { get; }

    public DefaultRuleSetCatalog Catalog { get; }

    public ExecuteReadingUseCase UseCase { get; }

    public Readings()
    {
        Store = new JsonUserRuleSetStore(Path.Combine(Folder, "user-ruleset.json"));
        Catalog = new DefaultRuleSetCatalog(Store);
        UseCase = new ExecuteReadingUseCase(new WesternAstroCalculationEngine(), Catalog, new FakeTextGenerator());
    }

    /// <summary>The app's sample subject: 1985-06-15 10:30 in Tokyo, male.</summary>
    public static ReadingRequest Sample(string? ruleSetId = "WESTERN_STANDARD", string theme = "総合鑑定") =>
        new("サンプル 太郎", 1985, 6, 15, 10, 30, true, Gender.Male, 35.6895, 139.6917, "Asia/Tokyo", ruleSetId, theme, "東京都");

    public void Dispose() => Directory.Delete(Folder, recursive: true);

    private sealed class FakeTextGenerator : IProfessionalReadingTextGenerator
    {
        public string Generate(NatalChart chart, string theme) => $"【{theme}】{chart.RulesetName}";
    }
}
