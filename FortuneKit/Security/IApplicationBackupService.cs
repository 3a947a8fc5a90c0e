/*
 * Backs up the app's database into an encrypted file and puts it back from one. A refused restore
 * leaves the database as it was; the result says why in words the user can read.
 */
namespace FortuneKit.Security;

/// <summary>データベースの暗号化バックアップと復元。</summary>
public interface IApplicationBackupService
{
    BackupResult Create(string destinationFolder);
    BackupResult Restore(string backupFilePath);
}

/// <summary>バックアップ／復元の結果（FilePath はバックアップファイル）。</summary>
public sealed record BackupResult(bool Succeeded, string FilePath, string Message);
