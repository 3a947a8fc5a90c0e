/*
 * Opens connections to the database named by SqliteDataOptions. The native library is SQLite3
 * Multiple Ciphers (SQLite3MC.PCLRaw.bundle): the key goes in as the connection's Password, so
 * the file on disk is encrypted and can't be opened without it. Foreign keys are switched on, so
 * deleting a customer cascades to the customer's reading sessions. SqliteCommands builds
 * commands whose values always travel as parameters.
 */
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Sqlite;

/// <summary>SQLite 接続を開くファクトリ。</summary>
public interface ISqliteConnectionFactory
{
    Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default);
}

/// <summary>SqliteDataOptions の場所と鍵で接続を開く。フォルダが無ければ作る。</summary>
public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    private readonly string _connectionString;
    private readonly string _databasePath;

    public SqliteConnectionFactory(SqliteDataOptions options)
    {
        _databasePath = Path.GetFullPath(options.DatabasePath);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = _databasePath, ForeignKeys = true, Password = options.Key }.ToString();
    }

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }
}

internal static class SqliteCommands
{
    /// <summary>Creates a command for sql with each (name, value) pair bound as a parameter; null binds as NULL.</summary>
    public static SqliteCommand Command(this SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
