using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public static class ProductDatabaseBackupPolicy
{
    /// <summary>
    /// A blank value means ApplicationManaged; only ApplicationManaged (Required) and External are
    /// accepted, any other value throws.
    /// </summary>
    public static ProductDatabaseBackupMode Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return ProductDatabaseBackupMode.ApplicationManaged;
        return Enum.TryParse<ProductDatabaseBackupMode>(value.Trim(), true, out var mode)
               && mode is ProductDatabaseBackupMode.ApplicationManaged or ProductDatabaseBackupMode.External
            ? mode
            : throw new InvalidOperationException("CYRILIA_UPDATE_BACKUP_POLICY must be ApplicationManaged or External.");
    }
}
