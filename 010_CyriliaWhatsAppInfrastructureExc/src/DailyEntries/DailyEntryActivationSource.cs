using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.DailyEntries;

/// <summary>
/// Returns the highest journal detail id, 0 for an empty table.
/// </summary>
public sealed class DailyEntryActivationSource(ISqlConnectionFactory factory) : IDailyEntryActivationSource
{
    public async Task<long> ReadLatestDetailIdAsync(CancellationToken cancellationToken)
    {
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ISNULL(MAX(ID), 0) FROM dbo.tblEntriesDetails;";
        command.CommandTimeout = 30;
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }
}
