namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Live SQL Server identity and content facts for the currently open Product database.
/// </summary>
public sealed record ProductDatabaseProvisioningState(
    string ServerName,
    string DatabaseName,
    int DatabaseId,
    int? SchemaVersion,
    int UserTableCount,
    bool IsReadWrite,
    bool IsDatabaseOwner)
{
    /// <summary>master, tempdb, model, and msdb are never valid WhatsApp install targets.</summary>
    public bool IsSystemDatabase => DatabaseId <= 4;

    /// <summary>True only when the connected SQL Server database contains no WhatsApp schema and no user tables.</summary>
    public bool IsEmpty => SchemaVersion is null && UserTableCount == 0;

    /// <summary>True when dbo.ProductSchemaVersion records a schema version.</summary>
    public bool IsRecognizedProductDatabase => SchemaVersion is not null;
}
