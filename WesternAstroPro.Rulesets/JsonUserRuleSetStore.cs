/*
 * Stores the one user-defined profile as indented JSON, using camelCase property names and enum
 * names as strings. Load and Save both overwrite RuleSetId and DisplayName with the constants,
 * whatever the caller or the file holds. Load returns null on any failure, but Save lets errors
 * propagate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WesternAstroPro.Core.Domain;

namespace WesternAstroPro.Rulesets;

/// <summary>ユーザー定義プロファイルの保存先。%LocalAppData%\WesternAstroPro\user-ruleset.json</summary>
public sealed class JsonUserRuleSetStore : IUserRuleSetStore
{
    /// <summary>
    /// Must equal the id of the user-defined entry in the catalog, which uses this constant to find
    /// it.
    /// </summary>
    public const string RuleSetId = "WESTERN_ASTRO_USER_DEFINED";
    public const string DisplayName = "ユーザー定義";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public JsonUserRuleSetStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WesternAstroPro",
            "user-ruleset.json");
    }

    public WesternCalculationProfile? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var loaded = JsonSerializer.Deserialize<WesternCalculationProfile>(File.ReadAllText(_path), Options);
            return loaded is null ? null : loaded with { RuleSetId = RuleSetId, DisplayName = DisplayName };
        }
        catch
        {
            // A malformed, unreadable or missing file is treated like an empty one, so the catalog
            // falls back to its defaults.
            return null;
        }
    }

    public void Save(WesternCalculationProfile profile)
    {
        var normalized = profile with { RuleSetId = RuleSetId, DisplayName = DisplayName };
        // Creates the folder first, so the write succeeds on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(normalized, Options));
    }
}
