/*
 * The rule-set jobs: listing the built-in and user-defined rule sets through GetRuleSetsUseCase,
 * and saving the user rule set through JsonUserRuleSetStore, which the running catalog and the
 * readings then use without a restart; plus what a broken file gives.
 */
using WesternAstroPro.Application.RuleSets;
using WesternAstroPro.Core.Domain;
using WesternAstroPro.Rulesets;
using WesternAstroPro.Tests.Application;

namespace WesternAstroPro.Tests.Rulesets;

public class RuleSetTests
{
    [Fact]
    public void Rule_sets_list_the_built_in_ones_and_the_user_defined_one()
    {
        using var app = new Readings();
        var all = new GetRuleSetsUseCase(app.Catalog).Execute();

        Assert.Equal(
            ["WESTERN_STANDARD", "WESTERN_WHOLE_SIGN", "WESTERN_EQUAL", "WESTERN_KOCH", "WESTERN_TRADITIONAL", "WESTERN_MINOR", "WESTERN_SIDEREAL", "WESTERN_ASTRO_USER_DEFINED"],
            all.Select(r => r.RuleSetId));
        Assert.All(all, r => Assert.Equal((r.RuleSetId, r.DisplayName), (r.Profile.RuleSetId, r.Profile.DisplayName)));
        Assert.Equal("WESTERN_ASTRO_USER_DEFINED", Assert.Single(all, r => r.Editable).RuleSetId);
        Assert.Equal("lahiri", Assert.Single(all, r => r.Profile.Zodiac == ZodiacType.Sidereal).Profile.AyanamsaRuleSetId);
        // Unsaved, the user-defined rule set computes like the standard one.
        Assert.Equal(all[0].Profile with { RuleSetId = "", DisplayName = "" }, all[^1].Profile with { RuleSetId = "", DisplayName = "" });
    }

    [Fact]
    public void Saved_user_rule_set_reads_back_and_takes_effect_at_once()
    {
        using var app = new Readings();
        var before = app.UseCase.ComputeChart(Readings.Sample(JsonUserRuleSetStore.RuleSetId));
        Assert.Equal(ZodiacType.Tropical, before.Settings.Zodiac);

        app.Store.Save(new WesternCalculationProfile("ANY", "任意", ZodiacType.Sidereal, "lahiri", HouseSystem.Koch, AspectProfile.Classical, true));

        // The store keeps the axes and gives the saved profile the user-defined id and name.
        var saved = new JsonUserRuleSetStore(Path.Combine(app.Folder, "user-ruleset.json")).Load();
        Assert.Equal(new WesternCalculationProfile(JsonUserRuleSetStore.RuleSetId, "ユーザー定義", ZodiacType.Sidereal, "lahiri", HouseSystem.Koch, AspectProfile.Classical, true), saved);
        // The catalog built before the save already lists it, and the next reading uses it.
        Assert.Equal(saved, app.Catalog.GetAll()[^1].Profile);
        var after = app.UseCase.ComputeChart(Readings.Sample(JsonUserRuleSetStore.RuleSetId));
        Assert.Equal(new ChartSettings(ZodiacType.Sidereal, "lahiri", HouseSystem.Koch, AspectProfile.Classical, IncludeMinorAspects: true), after.Settings);
        Assert.Equal("ユーザー定義", after.RulesetName);
        Assert.Equal((ZodiacSign.Taurus, ZodiacSign.Aries), (before.Moon!.Sign, after.Moon!.Sign));
    }

    [Fact]
    public void Broken_user_rule_set_file_leaves_the_defaults()
    {
        using var app = new Readings();
        var path = Path.Combine(app.Folder, "user-ruleset.json");
        File.WriteAllText(path, """{ "zodiac": "Sidereal", "houseSystem": "Nowhere" }""");

        Assert.Null(app.Store.Load());
        Assert.Equal(ZodiacType.Tropical, new DefaultRuleSetCatalog(app.Store).GetRequired(JsonUserRuleSetStore.RuleSetId).Profile.Zodiac);
        Assert.Equal(HouseSystem.Placidus, app.UseCase.ComputeChart(Readings.Sample(JsonUserRuleSetStore.RuleSetId)).HouseSystemUsed);
    }
}
