/*
 * Encrypted backup and restore: refused files leave the database untouched.
 */
using FortuneKit.Security;

namespace WesternAstroPro.Tests.Startup;

public class BackupTests
{
    private static readonly BackupFormatOptions Format = new("WESTERN_ASTRO_BACKUP_V1", "WesternAstroProBackup", "western-astro-pro");

    [Theory]
    [InlineData("not a backup")]
    [InlineData("other format id")]
    [InlineData("damaged")]
    [InlineData("missing")]
    public void RefusedRestoreLeavesTheDatabaseAsItWas(string kind)
    {
        using var temp = new TempFolder();
        var database = temp.File("western-astro-pro.db");
        File.WriteAllBytes(database, [1, 2, 3, 4]);
        var backupPath = kind switch
        {
            "not a backup" => WriteFile(temp.File("notes.txt"), "顧客メモだけのテキストファイルです。"u8.ToArray()),
            "other format id" => new EncryptedBackupService(database, Format with { FormatId = "OTHER_APP_BACKUP_V1" }, null).Create(temp.Path).FilePath,
            "damaged" => Damage(new CreateBackupUseCase(new EncryptedBackupService(database, Format, null)).Execute(temp.Path).FilePath),
            _ => temp.File("none.backup"),
        };
        File.WriteAllBytes(database, [9, 9, 9]);

        var result = new RestoreBackupUseCase(new EncryptedBackupService(database, Format, null)).Execute(backupPath);

        Assert.False(result.Succeeded);
        Assert.Equal([9, 9, 9], File.ReadAllBytes(database));
    }

    [Fact]
    public void BackupWithoutADatabaseIsRefused()
    {
        using var temp = new TempFolder();
        var result = new EncryptedBackupService(temp.File("western-astro-pro.db"), Format, null).Create(temp.File("Backups"));

        Assert.False(result.Succeeded);
        Assert.False(Directory.Exists(temp.File("Backups")));
    }

    private static string WriteFile(string path, byte[] content)
    {
        File.WriteAllBytes(path, content);
        return path;
    }

    private static string Damage(string path)
    {
        var bytes = File.ReadAllBytes(path);
        bytes[^1] ^= 0xFF;
        return WriteFile(path, bytes);
    }
}
