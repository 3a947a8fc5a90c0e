/*
 * The birth-place gazetteer; with no municipalities resource built in it answers from its
 * thirteen-city list.
 */
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Tests.Core;

/// <summary>
/// Checks the gazetteer's static lookups over its thirteen places. Resolve trims free text, accepts
/// a name without its trailing 市, and maps a ward to its city. It returns null for unknown or blank
/// input.
/// </summary>
public class GazetteerTests
{
    [Fact]
    public void Gazetteer_resolves_searches_and_links_prefectures_and_cities()
    {
        Assert.Equal(13, BirthPlaceGazetteer.All.Count);
        Assert.Equal((35.69, 139.70, "Asia/Tokyo"), BirthPlaceGazetteer.Resolve("新宿区") is { } g ? (g.Latitude, g.Longitude, g.TimeZoneId) : default);
        Assert.Equal("さいたま市", BirthPlaceGazetteer.Resolve(" さいたま ")!.Name);
        Assert.Equal("札幌市", BirthPlaceGazetteer.Resolve("札幌市中央区")!.Name);
        Assert.Equal("那覇市", BirthPlaceGazetteer.Resolve("那覇")!.Name);
        Assert.Null(BirthPlaceGazetteer.Resolve("ロンドン"));
        Assert.Null(BirthPlaceGazetteer.Resolve(" "));

        // Search filters by name, and the optional second argument limits how many places come
        // back.
        Assert.Equal(["京都市"], BirthPlaceGazetteer.Search("京都").Select(p => p.Name));
        var cities = BirthPlaceGazetteer.Search("市", 3);
        Assert.Equal(3, cities.Count);
        Assert.All(cities, c => Assert.EndsWith("市", c.Name));

        Assert.Equal(13, BirthPlaceGazetteer.Prefectures.Count);
        Assert.Equal(["大阪市"], BirthPlaceGazetteer.CitiesIn("大阪府"));
        Assert.Empty(BirthPlaceGazetteer.CitiesIn(null));
        // An unknown town in a known prefecture falls back to that prefecture's city, while an
        // unknown prefecture gives null.
        Assert.Equal("神戸市", BirthPlaceGazetteer.ResolveCity("兵庫県", "存在しない町")!.Name);
        Assert.Null(BirthPlaceGazetteer.ResolveCity("海外", "ロンドン"));
        Assert.Equal("沖縄県", BirthPlaceGazetteer.PrefectureOf("那覇市"));
        // An unknown city gives an empty string, not null.
        Assert.Equal("", BirthPlaceGazetteer.PrefectureOf("ロンドン"));
    }
}
