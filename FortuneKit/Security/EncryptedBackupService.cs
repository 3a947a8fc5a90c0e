/*
 * Encrypted backups of the SQLite database file. A backup file is laid out as
 *   format id (UTF-8) | 0x00 | salt (16) | nonce (12) | tag (16) | database bytes, AES-256-GCM
 * The header (id, separator, salt, nonce) is authenticated with the data, so a changed id or a
 * damaged file fails to open. The key is PBKDF2-SHA256 over the passphrase and the format's key
 * purpose with the file's random salt. Without a passphrase the secret is this user's and PC's
 * names, the way the database key is made by default: such a backup opens for the same user on
 * the same PC. Restore checks the id and decrypts the whole file before it touches the database,
 * so a refused file leaves the database as it was.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Security;

/// <summary>データベースファイルを AES-GCM で暗号化してバックアップ・復元する。</summary>
public sealed class EncryptedBackupService(string databasePath, BackupFormatOptions format, string? passphrase) : IApplicationBackupService
{
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32, Iterations = 100_000;
    private const int MaxFormatIdBytes = 64;

    public BackupResult Create(string destinationFolder)
    {
        if (!File.Exists(databasePath))
        {
            return new BackupResult(false, "", $"バックアップするデータベースがありません: {databasePath}");
        }

        // Closing the pooled connections lets SQLite finish its journal in the database file.
        SqliteConnection.ClearAllPools();
        byte[] data;
        using (var stream = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            data = new byte[stream.Length];
            stream.ReadExactly(data);
        }

        var header = Encoding.UTF8.GetBytes(format.FormatId + "\0")
            .Concat(RandomNumberGenerator.GetBytes(SaltSize + NonceSize)).ToArray();
        var tag = new byte[TagSize];
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(DeriveKey(header), TagSize))
        {
            aes.Encrypt(header.AsSpan(header.Length - NonceSize), data, cipher, tag, header);
        }

        Directory.CreateDirectory(destinationFolder);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        var path = Path.Combine(destinationFolder, $"{format.FilePrefix}-{stamp}.backup");
        File.WriteAllBytes(path, [.. header, .. tag, .. cipher]);
        return new BackupResult(true, path, $"バックアップを作成しました: {path}");
    }

    public BackupResult Restore(string backupFilePath)
    {
        if (!File.Exists(backupFilePath))
        {
            return new BackupResult(false, backupFilePath, $"バックアップファイルが見つかりません: {backupFilePath}");
        }

        var file = File.ReadAllBytes(backupFilePath);
        var end = Array.IndexOf(file, (byte)0, 0, Math.Min(file.Length, MaxFormatIdBytes + 1));
        var headerLength = end + 1 + SaltSize + NonceSize;
        if (end <= 0 || file.Length < headerLength + TagSize)
        {
            return new BackupResult(false, backupFilePath, "このファイルはバックアップではありません。");
        }

        var formatId = Encoding.UTF8.GetString(file, 0, end);
        if (formatId != format.FormatId)
        {
            return new BackupResult(false, backupFilePath, $"このアプリのバックアップ形式ではありません（{formatId}）。");
        }

        var header = file.AsSpan(0, headerLength);
        var data = new byte[file.Length - headerLength - TagSize];
        try
        {
            using var aes = new AesGcm(DeriveKey(header), TagSize);
            aes.Decrypt(header[^NonceSize..], file.AsSpan(headerLength + TagSize), file.AsSpan(headerLength, TagSize), data, header);
        }
        catch (AuthenticationTagMismatchException)
        {
            return new BackupResult(false, backupFilePath, "バックアップを復号できません（別のユーザー・PCで作成されたか、ファイルが壊れています）。");
        }

        // Open connections would keep the old file (and its journal) in use.
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        var temp = databasePath + ".restoring";
        File.WriteAllBytes(temp, data);
        // A journal left from the old database would be replayed into the restored one.
        foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
        {
            File.Delete(databasePath + suffix);
        }

        File.Move(temp, databasePath, overwrite: true);
        return new BackupResult(true, backupFilePath, $"バックアップから復元しました: {backupFilePath}");
    }

    private byte[] DeriveKey(ReadOnlySpan<byte> header)
    {
        var secret = passphrase ?? $"{Environment.UserName}|{Environment.MachineName}";
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes($"{secret}|{format.KeyPurpose}"),
            header.Slice(header.Length - NonceSize - SaltSize, SaltSize),
            Iterations, HashAlgorithmName.SHA256, KeySize);
    }
}
