/*
 * ICustomerRepository on SQLite. Tables: customers (one row a customer; birth_date as yyyy-MM-dd,
 * birth_time as HH:mm:ss or NULL, gender as the enum's number) and reading_sessions (one row a
 * reading, tied to its customer with ON DELETE CASCADE). Ids are new GUIDs; created_at is the UTC
 * time in round-trip form, so text order is time order, and rowid breaks ties. A search matches
 * the text anywhere in the name or the kana; the customer's last reading theme is read from the
 * newest session.
 */
using System.Globalization;
using FortuneKit.Application.Customers;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Customers;

/// <summary>顧客・鑑定履歴の SQLite 実装。</summary>
public sealed class SqliteCustomerRepository : ICustomerRepository
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS customers (
            customer_id TEXT PRIMARY KEY, display_name TEXT NOT NULL, kana TEXT NOT NULL,
            birth_date TEXT NOT NULL, birth_time TEXT NULL, gender INTEGER NOT NULL,
            contact TEXT NOT NULL, memo TEXT NOT NULL, created_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS reading_sessions (
            session_id TEXT PRIMARY KEY,
            customer_id TEXT NOT NULL REFERENCES customers(customer_id) ON DELETE CASCADE,
            rule_set_id TEXT NOT NULL, theme TEXT NOT NULL, input_summary TEXT NOT NULL,
            chart_summary TEXT NOT NULL, reading_text TEXT NOT NULL, polished_text TEXT NOT NULL,
            memo TEXT NOT NULL, created_at TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_reading_sessions_customer ON reading_sessions(customer_id, created_at);
        """;

    private const string SessionColumns = "session_id, customer_id, rule_set_id, theme, input_summary, chart_summary, reading_text, polished_text, memo, created_at";

    private readonly ISqliteConnectionFactory _connections;

    public SqliteCustomerRepository(ISqliteConnectionFactory connections) => _connections = connections;

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await connection.Command(Schema).ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<CustomerDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await using var reader = await connection.Command("""
            SELECT c.customer_id, c.display_name, c.kana, c.birth_date, c.birth_time, c.gender, c.contact, c.memo,
                   COALESCE((SELECT s.theme FROM reading_sessions s WHERE s.customer_id = c.customer_id
                             ORDER BY s.created_at DESC, s.rowid DESC LIMIT 1), '')
            FROM customers c
            WHERE $text = '' OR instr(c.display_name, $text) > 0 OR instr(c.kana, $text) > 0
            ORDER BY c.created_at DESC, c.rowid DESC
            LIMIT $limit OFFSET $offset
            """, ("$text", query.Text.Trim()), ("$limit", query.Limit), ("$offset", query.Offset)).ExecuteReaderAsync(cancellationToken);
        var customers = new List<CustomerDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            customers.Add(new CustomerDto(
                reader.GetString(0), reader.GetString(1), reader.GetString(2),
                DateOnly.ParseExact(reader.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                reader.IsDBNull(4) ? null : TimeOnly.ParseExact(reader.GetString(4), "HH:mm:ss", CultureInfo.InvariantCulture),
                (Gender)reader.GetInt32(5), reader.GetString(6), reader.GetString(7), reader.GetString(8)));
        }

        return customers;
    }

    public async Task<CustomerDto> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken)
    {
        var customerId = Guid.NewGuid().ToString("N");
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await connection.Command("""
            INSERT INTO customers (customer_id, display_name, kana, birth_date, birth_time, gender, contact, memo, created_at)
            VALUES ($id, $name, $kana, $date, $time, $gender, $contact, $memo, $now)
            """,
            ("$id", customerId), ("$name", request.DisplayName), ("$kana", request.Kana),
            ("$date", request.BirthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$time", request.BirthTime?.ToString("HH:mm:ss", CultureInfo.InvariantCulture)), ("$gender", (int)request.Gender),
            ("$contact", request.Contact), ("$memo", request.Memo), ("$now", Format(DateTimeOffset.UtcNow))).ExecuteNonQueryAsync(cancellationToken);
        return new CustomerDto(customerId, request.DisplayName, request.Kana, request.BirthDate, request.BirthTime,
            request.Gender, request.Contact, request.Memo, "");
    }

    public async Task DeleteAsync(string customerId, CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await connection.Command("DELETE FROM customers WHERE customer_id = $id", ("$id", customerId)).ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<ReadingSessionDto> CreateSessionAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken)
    {
        var session = new ReadingSessionDto(Guid.NewGuid().ToString("N"), request.CustomerId, request.RuleSetId, request.Theme,
            request.InputSummary, request.ChartSummary, request.ReadingText, request.PolishedText, request.Memo, DateTimeOffset.UtcNow);
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await connection.Command($"""
            INSERT INTO reading_sessions ({SessionColumns})
            VALUES ($id, $customer, $ruleSet, $theme, $input, $chart, $reading, $polished, $memo, $now)
            """,
            ("$id", session.SessionId), ("$customer", session.CustomerId), ("$ruleSet", session.RuleSetId), ("$theme", session.Theme),
            ("$input", session.InputSummary), ("$chart", session.ChartSummary), ("$reading", session.ReadingText),
            ("$polished", session.PolishedText), ("$memo", session.Memo), ("$now", Format(session.CreatedAt))).ExecuteNonQueryAsync(cancellationToken);
        return session;
    }

    public async Task<IReadOnlyList<ReadingSessionDto>> ListSessionsAsync(string customerId, int limit, CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await using var reader = await connection.Command($"""
            SELECT {SessionColumns} FROM reading_sessions WHERE customer_id = $id
            ORDER BY created_at DESC, rowid DESC LIMIT $limit
            """, ("$id", customerId), ("$limit", limit)).ExecuteReaderAsync(cancellationToken);
        var sessions = new List<ReadingSessionDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            sessions.Add(new ReadingSessionDto(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetString(8),
                DateTimeOffset.Parse(reader.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        }

        return sessions;
    }

    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
