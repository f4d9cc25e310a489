/*
 * Builds parameter markers and adds typed DbCommand parameters, both keyed by the same logical
 * name and ordinal.
 */
using System.Data;
using System.Data.Common;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface ISqlCommandDialect
{
    string Marker(string logicalName, int ordinal);
    void AddParameter(DbCommand command, string logicalName, int ordinal, DbType dbType, object? value);
}
