/*
 * Writes an encrypted backup of the database into the given folder (the settings screen offers
 * Documents\<app>\Backups).
 */
namespace FortuneKit.Security;

/// <summary>バックアップを作成する。</summary>
public sealed class CreateBackupUseCase(IApplicationBackupService backup)
{
    public BackupResult Execute(string destinationFolder) => backup.Create(destinationFolder);
}
