/*
 * Reads a one-time snapshot of a legacy SQL Server database over a single connection that
 * ReadAsync opens. Tables in the import list are loaded in full, with each row turned into a map
 * from column name to value. Tables in the deferred list only have their rows counted. Before each
 * table is read or counted, its existence in the dbo schema is checked, so a missing table gives
 * an empty snapshot marked as absent, or a count of zero, instead of an error.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Cyrilia.WhatsApp.Migration;

internal sealed class LegacySnapshotReader
{
    /// <summary>
    /// These tables are copied row by row; their names become the snapshot's keys, which are looked
    /// up ignoring case.
    /// </summary>
    private static readonly string[] ImportTables =
    [
        "tblWhatsapp_Accounts", "tblW_Groups", "tblW_GroupsItems", "tblWhatsappgroups", "tblLinkWhatsappGroups",
        "tblWhatsappMessagesTempltes", "tblWhatsappMessagesSpecialTempltes", "tblLS_AutoReplyCommands", "tblAutoReplyCommands",
        "tblWhatsapp_PriceCurrency", "tblWhatsapp_Jobs", "tblWhatsappMainSettings", "tblWhatsappGeneralSettings",
        "tblWhatsappLinkedDevices", "tblWhatsappLinkedDevicesOperations", "tblWhatsappLinkedDevicesBranches"
    ];

    /// <summary>
    /// These tables are only counted with COUNT_BIG; none of their rows are loaded.
    /// </summary>
    private static readonly string[] DeferredTables =
    [
        "tblWhatsappMessages", "tblFile_Messages", "tblAutoReplyRequests", "tblSendedDocs", "tblNumbersHasNoWhatsapp"
    ];

    public async Task<LegacySnapshot> ReadAsync(
        string connectionString,
        CancellationToken cancellationToken)
    {
        // The timeout is clamped to 1–30 seconds, read from a second parse of the caller's string:
        // 0 becomes 1, 60 becomes 30, and the default 15 stays.
        var builder = new SqlConnectionStringBuilder(connectionString)
        {
            ApplicationName = "Cyrilia.LegacyMigration.ReadOnly",
            ConnectTimeout = Math.Min(30, Math.Max(1, new SqlConnectionStringBuilder(connectionString).ConnectTimeout))
        };
        using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        var tables = new Dictionary<string, LegacyTableSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in ImportTables)
        {
            tables[table] = await ReadTableAsync(connection, table, cancellationToken).ConfigureAwait(false);
        }

        var deferred = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in DeferredTables)
        {
            deferred[table] = await CountRowsAsync(connection, table, cancellationToken).ConfigureAwait(false);
        }

        // The fingerprint is taken from the rewritten string, so it includes the application name
        // and the clamped timeout.
        return new LegacySnapshot(
            MigrationOptions.DatabaseFingerprint(builder.ConnectionString),
            tables,
            deferred);
    }

    private static async Task<LegacyTableSnapshot> ReadTableAsync(
        SqlConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        // The existence query runs and finishes before the reader opens, since the open reader
        // occupies the connection until it is disposed.
        var exists = await ExistsAsync(connection, table, cancellationToken).ConfigureAwait(false);
        if (!exists)
        {
            return new LegacyTableSnapshot(table, Array.Empty<LegacyRow>(), false);
        }

        using var command = connection.CreateCommand();
        command.CommandTimeout = 120;
        // Closing brackets are doubled so the whole name stays inside one bracketed identifier.
        command.CommandText = $"SELECT * FROM dbo.[{table.Replace("]", "]]")}];";
        var rows = new List<LegacyRow>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                // DBNull becomes null; if two columns share a name, the later one overwrites the
                // earlier.
                values[reader.GetName(index)] = reader.IsDBNull(index) ? null : reader.GetValue(index);
            }

            rows.Add(new LegacyRow(table, values));
        }

        return new LegacyTableSnapshot(table, rows, true);
    }

    private static async Task<long> CountRowsAsync(
        SqlConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        // A missing table reports 0, the same as an empty one.
        if (!await ExistsAsync(connection, table, cancellationToken).ConfigureAwait(false)) return 0;
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT COUNT_BIG(*) FROM dbo.[{table.Replace("]", "]]")}];";
        return Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    private static async Task<bool> ExistsAsync(
        SqlConnection connection,
        string table,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT COUNT(*)
                              FROM INFORMATION_SCHEMA.TABLES
                              WHERE TABLE_SCHEMA = N'dbo' AND TABLE_NAME = @name;
                              """;
        command.Parameters.AddWithValue("@name", table);
        // A table counts as present only if exactly one dbo table matches; the name is passed as a
        // parameter, not spliced into the query text.
        return Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1;
    }
}
