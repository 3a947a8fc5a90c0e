/*
 * Where the customer and practice database lives and the key it is encrypted with. An empty key
 * leaves the file unencrypted.
 */
namespace FortuneKit.Data.Sqlite;

/// <summary>SQLite データベースの場所と暗号鍵。</summary>
public sealed record SqliteDataOptions(string DatabasePath, string Key);
