/*
 * Encrypted backup and restore: customers come back from a backup, and refused files leave the
 * database untouched.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Domain;
using FortuneKit.Security;
using WesternAstroPro.Tests.Customers;

namespace WesternAstroPro.Tests.Startup;

public class BackupTests
{
    private static readonly BackupFormatOptions Format = new("WESTERN_ASTRO_BACKUP_V1", "WesternAstroProBackup", "western-astro-pro");

    [Fact]
    public async Task BackedUpCustomersComeBackAfterTheDatabaseChanged()
    {
        using var db = new TempDatabase();
        using var temp = new TempFolder();
        await new InitializeCustomerStoreUseCase(db.Customers).ExecuteAsync();
        var create = new CreateCustomerUseCase(db.Customers);
        var hanako = await create.ExecuteAsync(new("山田花子", "やまだはなこ", new(1985, 6, 15), null, Gender.Female, "", ""));
        var ichiro = await create.ExecuteAsync(new("佐藤一郎", "さとういちろう", new(1990, 1, 2), new(8, 0), Gender.Male, "", ""));
        var service = new EncryptedBackupService(db.Options.DatabasePath, Format, null);
        var backup = new CreateBackupUseCase(service).Execute(temp.File("Backups"));
        await new DeleteCustomerUseCase(db.Customers).ExecuteAsync(hanako.CustomerId);
        // default gives DateOnly's minimum value, 0001-01-01.
        await create.ExecuteAsync(new("鈴木星子", "すずきほしこ", default, null, Gender.Unknown, "", ""));

        var restored = new RestoreBackupUseCase(service).Execute(backup.FilePath);

        Assert.True(restored.Succeeded, restored.Message);
        // The format id has 23 characters plus a NUL terminator, which makes the 24 bytes of the
        // header.
        Assert.Equal("WESTERN_ASTRO_BACKUP_V1\0"u8.ToArray(), File.ReadAllBytes(backup.FilePath)[..24]);
        var customers = await new SearchCustomersUseCase(db.Customers).ExecuteAsync(new("", 50, 0));
        // OrderBy on a bool puts false before true, so hanako comes first and ichiro second; the
        // records compare equal field by field, ids included.
        Assert.Equal([hanako, ichiro], customers.OrderBy(c => c.DisplayName != hanako.DisplayName));
    }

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
        // The file is overwritten after any backup was made, so a restore that went through would
        // change these three bytes.
        File.WriteAllBytes(database, [9, 9, 9]);

        var result = new RestoreBackupUseCase(new EncryptedBackupService(database, Format, null)).Execute(backupPath);

        Assert.False(result.Succeeded);
        Assert.Equal([9, 9, 9], File.ReadAllBytes(database));
    }

    [Fact]
    public void BackupWithoutADatabaseIsRefused()
    {
        using var temp = new TempFolder();
        // With no database file there is nothing to back up, and the refusal happens before the
        // Backups folder is created.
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
        // XOR with 0xFF flips all eight bits, so the last byte always differs from the original.
        bytes[^1] ^= 0xFF;
        return WriteFile(path, bytes);
    }
}
