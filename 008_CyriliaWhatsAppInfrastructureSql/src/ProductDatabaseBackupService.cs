/*
 * Takes a verified native SQL Server backup of whichever database the connection factory opens,
 * then writes a JSON metadata file beside it. One connection first reads the database name and
 * highest schema version, refusing a blank name or master. A file name is built from those values
 * and a UTC stamp. A single batch runs BACKUP and then RESTORE VERIFYONLY. The file is then
 * checked locally, hashed with SHA-256, and described in the metadata file that the result
 * returns.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>Creates verified native SQL Server backups for the currently resolved Product DB server/database.</summary>
public sealed class ProductDatabaseBackupService : IProductDatabaseBackupService
{
    private readonly ISqlConnectionFactory _factory;
    private readonly ISqlCommandDialect _dialect;
    /// <summary>
    /// Resolved to a full path and created on each call; SQL Server writes the backup there and
    /// this process then reads it, so both must reach the same path.
    /// </summary>
    private readonly string _backupDirectory;
    private readonly ILogger<ProductDatabaseBackupService> _logger;
    public ProductDatabaseBackupService(
        ISqlConnectionFactory factory,
        ISqlCommandDialect dialect,
        string backupDirectory,
        ILogger<ProductDatabaseBackupService>? logger = null)
    {
        _factory = factory; _dialect = dialect; _backupDirectory = backupDirectory;
        _logger = logger ?? NullLogger<ProductDatabaseBackupService>.Instance;
    }
    public async Task<ProductDatabaseBackupResult> CreateVerifiedBackupAsync(string reason,
        CancellationToken cancellationToken)
    {
        // The reason is stored trimmed in the metadata, so it must contain some non-space text.
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Backup reason is required.", nameof(reason));
        _logger.LogInformation(UpdateLogEvents.BackupStarted, "Verified Product database backup started.");
        string root = Path.GetFullPath(_backupDirectory); Directory.CreateDirectory(root);
        await using System.Data.Common.DbConnection connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        string databaseName; int schema;
        await using (System.Data.Common.DbCommand identity = connection.CreateCommand())
        {
            // ISNULL yields schema 0 when the version table has no rows; a database without that
            // table makes the query fail instead.
            identity.CommandText = "SELECT DB_NAME(),ISNULL((SELECT MAX(VersionNo) FROM dbo.ProductSchemaVersion),0);";
            await using var reader = await identity.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) throw new InvalidOperationException("Unable to read Product DB identity before backup.");
            databaseName = Convert.ToString(reader[0]) ?? string.Empty; schema = Convert.ToInt32(reader[1]);
        }
        if (string.IsNullOrWhiteSpace(databaseName) || databaseName.Equals("master", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to back up an invalid Product DB target.");
        // Keeps only letters, digits, '-' and '_', so for example "Prod.Db 1" becomes "Prod_Db_1"
        // and the name cannot add path separators.
        string safeName = new(databaseName.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // For example, a database at schema 7 gives "Prod_Db_1-schema7-{stamp}.bak"; the stamp has
        // one-second resolution.
        string path = Path.Combine(root, $"{safeName}-schema{schema}-{stamp}.bak");
        await using (System.Data.Common.DbCommand backup = connection.CreateCommand())
        {
            // Zero removes the client timeout, because backup time grows with database size.
            backup.CommandTimeout = 0;
            string marker = _dialect.Marker("Path", 0);
            // BACKUP DATABASE needs the name as an identifier, so it is read server-side, wrapped
            // with QUOTENAME and run as dynamic SQL. The path is passed as a parameter. CHECKSUM
            // writes checksums that VERIFYONLY rechecks, so a damaged file makes the command fail.
            backup.CommandText = "DECLARE @DatabaseName sysname=DB_NAME();\r\n" +
                $"DECLARE @BackupPath nvarchar(4000)={marker};\r\n" +
                "DECLARE @Sql nvarchar(max)=N'BACKUP DATABASE '+QUOTENAME(@DatabaseName)\r\n    +N' TO DISK=@p WITH COPY_ONLY,INIT,CHECKSUM';\r\n" +
                "EXEC sys.sp_executesql @Sql,N'@p nvarchar(4000)',@p=@BackupPath;\r\n" +
                "RESTORE VERIFYONLY FROM DISK=@BackupPath WITH CHECKSUM;";
            _dialect.AddParameter(backup, "Path", 0, DbType.String, path);
            await backup.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // Extra local check after the server reports success, which also shows that this process
        // can see the file it is about to hash.
        if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new InvalidOperationException("SQL Server reported backup success but the backup file is missing or empty.");
        // The completion time is taken after hashing, so it covers the whole verified backup.
        string checksum = ComputeSha256(path); DateTime completedUtc = DateTime.UtcNow;
        string metaPath = path + ".json";
        var metadata = new { UpdateKit = "Cyrilia.WhatsApp", DatabaseName = databaseName, ProductSchemaVersion = schema,
            BackupFile = Path.GetFileName(path), Sha256 = checksum, CompletedUtc = completedUtc, Reason = reason.Trim() };
        // The metadata path is the backup path with ".json" appended.
        File.WriteAllText(metaPath, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));
        _logger.LogInformation(UpdateLogEvents.BackupVerified, "Product database backup completed and verified. ProductSchema={ProductSchema} SizeBytes={SizeBytes}",
            schema, new FileInfo(path).Length);
        return new ProductDatabaseBackupResult(databaseName, schema, path, metaPath, checksum, completedUtc);
    }
    private static string ComputeSha256(string path)
    {
        using FileStream stream = File.OpenRead(path); using SHA256 sha = SHA256.Create();
        // Each byte becomes two lowercase hex digits, giving a 64-character digest.
        return string.Concat(sha.ComputeHash(stream).Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
    }
}
