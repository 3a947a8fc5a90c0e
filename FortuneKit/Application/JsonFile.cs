/*
 * Reads and writes the small JSON settings files the app keeps in its data folder (camelCase
 * names, indented). Read gives default for a missing file and throws on a broken one; ReadOr
 * gives the defaults for a missing, unreadable or broken file. Write rewrites the whole file,
 * creating its folder.
 */
using System.Text.Json;

namespace FortuneKit.Application;

/// <summary>JSON 設定ファイルの読み書き。</summary>
public static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static T? Read<T>(string path) => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : default;

    public static T ReadOr<T>(string path, T defaults)
    {
        try
        {
            return Read<T>(path) ?? defaults;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return defaults;
        }
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
