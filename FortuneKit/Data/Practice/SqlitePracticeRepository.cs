/*
 * IPracticeRepository on SQLite. Table appointments: one row an appointment; scheduled_at keeps
 * the time with the offset it was booked in (round-trip form), and scheduled_utc the same instant
 * as UTC ticks, which ordering and the revenue spans use. Ids are new GUIDs.
 */
using System.Globalization;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Sqlite;

namespace FortuneKit.Data.Practice;

/// <summary>予約の SQLite 実装。</summary>
public sealed class SqlitePracticeRepository : IPracticeRepository
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS appointments (
            appointment_id TEXT PRIMARY KEY, customer_name TEXT NOT NULL, scheduled_at TEXT NOT NULL,
            scheduled_utc INTEGER NOT NULL, fee INTEGER NOT NULL, theme TEXT NOT NULL, status TEXT NOT NULL,
            memo TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_appointments_scheduled ON appointments(scheduled_utc);
        """;

    private readonly ISqliteConnectionFactory _connections;

    public SqlitePracticeRepository(ISqliteConnectionFactory connections) => _connections = connections;

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await connection.Command(Schema).ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<AppointmentDto> CreateAsync(CreateAppointmentRequest request, CancellationToken cancellationToken)
    {
        var appointment = new AppointmentDto(Guid.NewGuid().ToString("N"), request.CustomerName, request.ScheduledAt,
            request.Fee, request.Theme, request.Status, request.Memo);
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await connection.Command("""
            INSERT INTO appointments (appointment_id, customer_name, scheduled_at, scheduled_utc, fee, theme, status, memo)
            VALUES ($id, $name, $at, $utc, $fee, $theme, $status, $memo)
            """,
            ("$id", appointment.AppointmentId), ("$name", appointment.CustomerName),
            ("$at", appointment.ScheduledAt.ToString("O", CultureInfo.InvariantCulture)), ("$utc", appointment.ScheduledAt.UtcTicks),
            ("$fee", appointment.Fee), ("$theme", appointment.Theme), ("$status", appointment.Status), ("$memo", appointment.Memo))
            .ExecuteNonQueryAsync(cancellationToken);
        return appointment;
    }

    public async Task<IReadOnlyList<AppointmentDto>> ListAsync(int limit, CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await using var reader = await connection.Command("""
            SELECT appointment_id, customer_name, scheduled_at, fee, theme, status, memo FROM appointments
            ORDER BY scheduled_utc DESC, rowid DESC LIMIT $limit
            """, ("$limit", limit)).ExecuteReaderAsync(cancellationToken);
        var appointments = new List<AppointmentDto>();
        while (await reader.ReadAsync(cancellationToken))
        {
            appointments.Add(new AppointmentDto(reader.GetString(0), reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                reader.GetInt32(3), reader.GetString(4), reader.GetString(5), reader.GetString(6)));
        }

        return appointments;
    }

    public async Task<(int Count, long Revenue)> SumAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken);
        await using var reader = await connection.Command("""
            SELECT COUNT(*), COALESCE(SUM(fee), 0) FROM appointments WHERE scheduled_utc >= $from AND scheduled_utc < $to
            """, ("$from", from.UtcTicks), ("$to", to.UtcTicks)).ExecuteReaderAsync(cancellationToken);
        await reader.ReadAsync(cancellationToken);
        return (reader.GetInt32(0), reader.GetInt64(1));
    }
}
