/*
 * Supplies a DbConnection asynchronously through OpenAsync, returned as a ValueTask.
 */
using System.Data.Common;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface ISqlConnectionFactory
{
    ValueTask<DbConnection> OpenAsync(CancellationToken cancellationToken);
}
