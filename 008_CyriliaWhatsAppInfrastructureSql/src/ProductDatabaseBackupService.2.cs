/*
 * Makes a copy-only SQL Server backup of whichever database the connection factory opens, verifies
 * it and writes a JSON manifest beside it. It first reads the database name and the highest
 * recorded schema version, and refuses an empty name or master. It then builds the file name from
 * a sanitized name, the schema and a UTC timestamp. SQL Server writes and checks the .bak file,
 * after which the code confirms the file exists and is non-empty. Finally it hashes the file with
 * SHA-256 and records the hash, schema and trimmed reason in the manifest.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class ProductDatabaseBackupService(ISqlConnectionFactory factory,
    ISqlCommandDialect dialect, string backupDirectory,
    ILogger<ProductDatabaseBackupService>? logger = null) : IProductDatabaseBackupService
{
    public async Task<ProductDatabaseBackupResult> CreateVerifiedBackupAsync(string reason, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Backup reason is required.", nameof(reason));
        logger?.LogInformation(UpdateLogEvents.BackupStarted, "Verified Product database backup started.");
        var root = Path.GetFullPath(backupDirectory);
        Directory.CreateDirectory(root);
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        string databaseName; int schema;
        using (var identity = connection.CreateCommand())
        {
            // ISNULL yields 0 when ProductSchemaVersion has no rows, so an unversioned database
            // still gets a schema number.
            identity.CommandText = "SELECT DB_NAME(),ISNULL((SELECT MAX(VersionNo) FROM dbo.ProductSchemaVersion),0);";
            using var reader = await identity.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) throw new InvalidOperationException("Unable to read Product DB identity before backup.");
            databaseName = Convert.ToString(reader[0]) ?? string.Empty; schema = Convert.ToInt32(reader[1]);
        }
        if (string.IsNullOrWhiteSpace(databaseName) || databaseName.Equals("master", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to back up an invalid Product DB target.");
        // Any character other than a letter, digit, '-' or '_' becomes '_'; for example 'Prod
        // DB.1' gives 'Prod_DB_1', which keeps it usable as a file-name segment.
        var safe = new string(databaseName.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(root, $"{safe}-schema{schema}-{stamp}.bak");
        using (var backup = connection.CreateCommand())
        {
            // A timeout of 0 removes the command time limit, since backing up and verifying a
            // large database can run long.
            backup.CommandTimeout = 0;
            var pathMarker = dialect.Marker("Path", 0);
            // BACKUP cannot take the database name as a parameter, so QUOTENAME puts it into
            // dynamic SQL while the path stays a parameter passed through sp_executesql.
            // VERIFYONLY then reads the written file back with checksums.
            backup.CommandText = $@"DECLARE @DatabaseName sysname=DB_NAME();
DECLARE @BackupPath nvarchar(4000)={pathMarker};
DECLARE @Sql nvarchar(max)=N'BACKUP DATABASE '+QUOTENAME(@DatabaseName)
    +N' TO DISK=@p WITH COPY_ONLY,INIT,CHECKSUM';
EXEC sys.sp_executesql @Sql,N'@p nvarchar(4000)',@p=@BackupPath;
RESTORE VERIFYONLY FROM DISK=@BackupPath WITH CHECKSUM;";
            dialect.AddParameter(backup, "Path", 0, DbType.String, path);
            await backup.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        if (!File.Exists(path) || new FileInfo(path).Length == 0) throw new InvalidOperationException("SQL Server reported backup success but the backup file is missing or empty.");
        var hash = ComputeSha256(path);
        var completed=DateTime.UtcNow;
        var manifestPath=path+".json";
        var manifest=new {Product="Cyrilia.WhatsApp",Database=databaseName,ProductSchema=schema,FileName=Path.GetFileName(path),Sha256=hash,CreatedUtc=completed,Reason=reason.Trim()};
        File.WriteAllText(manifestPath,JsonSerializer.Serialize(manifest,new JsonSerializerOptions{WriteIndented=true}));
        logger?.LogInformation(UpdateLogEvents.BackupVerified,"Product database backup completed and verified. ProductSchema={ProductSchema} SizeBytes={SizeBytes}",schema,new FileInfo(path).Length);
        return new(databaseName, schema, path, manifestPath,hash,completed);
    }

    private static string ComputeSha256(string path)
    { using var file = File.OpenRead(path); using var sha = SHA256.Create(); return string.Concat(sha.ComputeHash(file).Select(x => x.ToString("x2", CultureInfo.InvariantCulture))); }
}
