/*
 * Keeps the practitioner's profile in one JSON file (practitioner-profile.json in the app's data
 * folder). A missing, unreadable or corrupt file reads as the product's default profile; saving
 * rewrites the whole file, creating its folder.
 */
namespace FortuneKit.Application.Operations;

/// <summary>鑑定者プロフィールの保存先。</summary>
public interface IPractitionerProfileStore
{
    PractitionerProfile Load();

    void Save(PractitionerProfile profile);
}

/// <summary>鑑定者プロフィールを JSON ファイルに保存する。</summary>
public sealed class JsonPractitionerProfileStore(string path, PractitionerProfile defaults) : IPractitionerProfileStore
{
    public PractitionerProfile Load() => JsonFile.ReadOr(path, defaults);

    public void Save(PractitionerProfile profile) => JsonFile.Write(path, profile);
}
