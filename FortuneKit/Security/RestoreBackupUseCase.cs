/*
 * Puts the database back from a backup file; a file that is not this app's backup is refused.
 */
namespace FortuneKit.Security;

/// <summary>バックアップから復元する。</summary>
public sealed class RestoreBackupUseCase(IApplicationBackupService backup)
{
    public BackupResult Execute(string backupFilePath) => backup.Restore(backupFilePath);
}
