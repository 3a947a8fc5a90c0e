/*
 * A database in a fresh temporary folder, with the connection factory and both repositories
 * built the way App.xaml.cs registers them (one factory, one repository each, shared by every use
 * case). Disposing closes the pooled connections and deletes the folder.
 */
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using Microsoft.Data.Sqlite;

namespace WesternAstroPro.Tests.Customers;

internal sealed class TempDatabase : IDisposable
{
    public const string Key = "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wap-data-" + Guid.NewGuid().ToString("N"));

    public TempDatabase()
    {
        Options = new SqliteDataOptions(Path.Combine(_folder, "Data", "western-astro-pro.db"), Key);
        var connections = new SqliteConnectionFactory(Options);
        Customers = new SqliteCustomerRepository(connections);
        Practice = new SqlitePracticeRepository(connections);
    }

    public SqliteDataOptions Options { get; }
    public SqliteCustomerRepository Customers { get; }
    public SqlitePracticeRepository Practice { get; }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }
}
