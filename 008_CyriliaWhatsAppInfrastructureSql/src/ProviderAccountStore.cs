/*
 * Stores one provider account in SQL Server and reads back the enabled one. UpsertAsync runs three
 * steps in one serializable transaction: a stored procedure that inserts or updates the account
 * and returns its id, an update that disables every other enabled account, and a stored procedure
 * that replaces the account's feature list from XML built by BuildFeaturesXml. LoadActiveAsync
 * reads the lowest-id enabled account and then its features, with two queries on one connection.
 * Each placeholder and its parameter go through the injected dialect under the same name and
 * index.
 */
using System.Globalization;
using System.Security;
using System.Text;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class ProviderAccountStore : IProviderAccountStore
{
    private readonly ISqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Turns a parameter name and position into the placeholder text put into SQL, and adds the
    /// matching parameter; each Marker call here is paired with an AddParameter call using the same
    /// name and index.
    /// </summary>
    private readonly ISqlCommandDialect _dialect;

    public ProviderAccountStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect)
    {
        _connectionFactory = connectionFactory;
        _dialect = dialect;
    }

    public async Task<long> UpsertAsync(ProviderAccountMetadata metadata, CancellationToken cancellationToken)
    {
        Guard.NotNull(metadata, nameof(metadata));
        var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Serializable isolation keeps the upsert, the disabling of other accounts and the
            // feature replacement from interleaving with a concurrent upsert; if any step throws,
            // CommitAsync is never reached and none of the three is committed.
            using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
            long accountId;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The array order fixes each parameter's position: the same index i goes to Marker
                // and to AddParameter, so placeholders and parameters stay aligned. A missing
                // customer sends DBNull for both CustomerId and CompanyName.
                var all = new[]{(
                    "ProviderCode",System.Data.DbType.String,(object)metadata.ProviderCode),
                    ("BaseUrl",System.Data.DbType.String,metadata.BaseUrl),
                    ("UserName",System.Data.DbType.String,metadata.UserName),
                    ("CustomerId",System.Data.DbType.String,(object?)metadata.Customer?.CustomerId?.ToString(CultureInfo.InvariantCulture) ?? DBNull.Value),
                    ("CompanyName",System.Data.DbType.String,(object?)metadata.Customer?.CompanyName ?? DBNull.Value)};
                command.CommandText = "EXEC dbo.UpsertProviderAccount " + string.Join(",", all.Select((x,i)=>_dialect.Marker(x.Item1,i))) + ";";
                for (var i=0;i<all.Length;i++) _dialect.AddParameter(command,all[i].Item1,i,all[i].Item2,all[i].Item3);
                // The procedure's scalar result becomes the account id used by the next two
                // statements.
                accountId = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            }
            // Switches off every enabled account other than the one just upserted, so after commit
            // no other account is enabled and LoadActiveAsync can only return this one.
            using (var command=connection.CreateCommand()) { command.Transaction=transaction; var id=_dialect.Marker("ProviderAccountId",0); command.CommandText="UPDATE dbo.ProviderAccount SET IsEnabled=0,UpdatedUtc=SYSUTCDATETIME() WHERE ProviderAccountId<>"+id+" AND IsEnabled=1;"; _dialect.AddParameter(command,"ProviderAccountId",0,System.Data.DbType.Int64,accountId); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
            // With no customer or no feature list, an empty list is sent, which builds
            // <features></features>.
            await ReplaceFeaturesAsync(connection, transaction, accountId, metadata.Customer?.SubscriptionFeatures ?? Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return accountId;
        }
        finally { connection.Dispose(); }
    }

    public async Task<ActiveProviderAccount?> LoadActiveAsync(CancellationToken cancellationToken)
    {
        using var connection = await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        long id;
        string code,baseUrl;
        string? userName,companyName;
        using (var command=connection.CreateCommand()){command.CommandText="""
SELECT TOP (1)
    ProviderAccountId,
    ProviderCode,
    BaseUrl,
    UserName,
    CompanyName
FROM dbo.ProviderAccount
WHERE IsEnabled = 1
ORDER BY ProviderAccountId;
""";
        // When no account is enabled, null is returned before the feature query runs.
        using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false); if(!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
        id=Convert.ToInt64(reader["ProviderAccountId"],CultureInfo.InvariantCulture); code=Convert.ToString(reader["ProviderCode"],CultureInfo.InvariantCulture) ?? string.Empty; baseUrl=Convert.ToString(reader["BaseUrl"],CultureInfo.InvariantCulture) ?? string.Empty; userName=reader["UserName"] is DBNull ? null : Convert.ToString(reader["UserName"],CultureInfo.InvariantCulture); companyName=reader["CompanyName"] is DBNull ? null : Convert.ToString(reader["CompanyName"],CultureInfo.InvariantCulture);}
        // The first reader is disposed when its block ends, before this second command runs on the
        // same connection.
        var features=new List<string>();
        using(var command=connection.CreateCommand()){ command.CommandText=$"""
SELECT FeatureCode
FROM dbo.ProviderFeature
WHERE ProviderAccountId = {_dialect.Marker("ProviderAccountId",0)}
ORDER BY FeatureCode;
""";
        // Blank or whitespace-only feature codes are left out of the result.
        _dialect.AddParameter(command,"ProviderAccountId",0,System.Data.DbType.Int64,id); using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false); while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false)){var value=Convert.ToString(reader[0],CultureInfo.InvariantCulture); if(!string.IsNullOrWhiteSpace(value)) features.Add(value);} }
        return new ActiveProviderAccount(id,code,baseUrl,userName,companyName,features);
    }

    /// <summary>
    /// Sends the whole feature set as one XML-typed parameter to a stored procedure inside the
    /// caller's transaction, so it commits or fails together with the account upsert.
    /// </summary>
    private async Task ReplaceFeaturesAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, long providerAccountId, IReadOnlyList<string> features, CancellationToken cancellationToken)
    {
        var xml=BuildFeaturesXml(features);
        using var command=connection.CreateCommand(); command.Transaction=transaction;
        var id=_dialect.Marker("ProviderAccountId",0); var x=_dialect.Marker("FeaturesXml",1);
        command.CommandText=$"EXEC dbo.ReplaceProviderFeatures {id},{x};"; _dialect.AddParameter(command,"ProviderAccountId",0,System.Data.DbType.Int64,providerAccountId); _dialect.AddParameter(command,"FeaturesXml",1,System.Data.DbType.Xml,xml);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Trims each code, drops blank ones, keeps the first of any that differ only in case, and
    /// escapes XML special characters. For example [" A ", "a", "", "b&amp;c"] gives
    /// &lt;features&gt;&lt;feature&gt;A&lt;/feature&gt;&lt;feature&gt;b&amp;amp;c&lt;/feature&gt;&lt;/features&gt;.
    /// </summary>
    private static string BuildFeaturesXml(IReadOnlyList<string> features)
    {
        var sb=new StringBuilder("<features>");
        foreach(var f in features.Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)) sb.Append("<feature>").Append(SecurityElement.Escape(f)).Append("</feature>");
        sb.Append("</features>"); return sb.ToString();
    }
}
