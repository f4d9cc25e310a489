/*
 * Verifies the SQL text built by the Exchange query builders for daily entries, received transfers
 * and transfer operations, and the business-date boundary helper. A recording Dialect stands in
 * for ISqlCommandDialect: each Marker call stores the ordinal given for a logical name and returns
 * "@name", so markers can be read back out of the text. Most tests build a request, look for a
 * fragment that the flavor or option should produce, then check that no request value appears
 * literally and that markers follow their ordinals. Invalid requests are expected to throw
 * specific exception types.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Infrastructure.Exchange.AutoReply;
using Cyrilia.WhatsApp.Infrastructure.Exchange.DailyEntries;
using Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Exchange;

public class ExchangeQueryBuilderTests
{
    /// <summary>
    /// A distinctive account id, so its absence from the SQL text shows the value went through a
    /// marker.
    /// </summary>
    private const long Account = 424242;

    private sealed class Dialect : ISqlCommandDialect
    {
        public Dictionary<string, int> Ordinals { get; } = [];
        /// <summary>
        /// Keeps only the latest ordinal per name, so the order check below relies on each logical
        /// name being marked once with one ordinal.
        /// </summary>
        public string Marker(string logicalName, int ordinal) { Ordinals[logicalName] = ordinal; return "@" + logicalName; }
        /// <summary>
        /// Throws, so a builder that tried to bind values during Build would fail these tests.
        /// </summary>
        public void AddParameter(DbCommand command, string logicalName, int ordinal, DbType dbType, object? value) => throw new NotSupportedException();
    }

    private static string[] Markers(string sql) => Regex.Matches(sql, @"@(\w+)").Select(m => m.Groups[1].Value).ToArray();

    // No value is spliced into the text, and markers appear in ordinal order (positional binding).
    private static void AssertParameterized(string sql, Dialect dialect)
    {
        // These are the account id, the document name, the reference and the year that the
        // requests carry.
        foreach (var value in new[] { Account.ToString(), "DOC-9", "REF-77", "2025" }) Assert.DoesNotContain(value, sql);
        // The n-th marker in the text must hold ordinal n, e.g. markers [A, B, C] need ordinals 0,
        // 1, 2, which is what positional binding depends on.
        Assert.Equal(Enumerable.Range(0, Markers(sql).Length), Markers(sql).Select(m => dialect.Ordinals[m]));
    }

    /// <summary>
    /// Builds a daily-entries request with a fixed cursor, one account and document name DOC-9;
    /// with cutoffs, cutoffAccount maps to 3, and passing an account outside the request's list
    /// sets up the cutoff rejection case.
    /// </summary>
    private static DailyEntryReadRequest Daily(ExchangeSchemaFlavor flavor, DailyEntrySourceVariant variant, bool scanAll = false,
        bool cutoffs = false, bool observation = false, bool exact = false, int batch = 100, long cutoffAccount = Account) =>
        new(flavor, variant, new DailyEntryCursor(7, 8), new DateTime(2025, 1, 1), [Account], scanAll, [55], ["DOC-9"], batch,
            cutoffs ? new Dictionary<long, long> { [cutoffAccount] = 3 } : null, observation, 900, exact);

    /// <summary>
    /// Each row pairs a flavor, variant and option set with a fragment that combination should
    /// produce, such as the document join for Companies or the always-true account clause for
    /// Exchange with an exact scan.
    /// </summary>
    [Theory]
    [InlineData(ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.StandardAccount, false, false, false, false, "INNER JOIN dbo.tblDocuments D ON E.DocumentID = D.ID")]
    [InlineData(ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.DetailedAccount, true, false, false, false, "AND entD.DetailedAccountID IN (@AccountId0)")]
    [InlineData(ExchangeSchemaFlavor.Exchange, DailyEntrySourceVariant.StandardAccount, false, false, false, false, "AND E.DocType IN (@DocumentName0)")]
    [InlineData(ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.StandardAccount, true, true, false, false, "(entD.AccountID=@ActivationAccount0 AND entD.ID>@ActivationStart0)")]
    [InlineData(ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.StandardAccount, true, true, true, false, "AND (0 <= @CursorEntryIdGreater AND (0 <= @CursorEntryIdEqual AND entD.ID > @CursorDetailId))")]
    [InlineData(ExchangeSchemaFlavor.Exchange, DailyEntrySourceVariant.StandardAccount, true, false, true, true, "AND (entD.AccountID IN (@AccountId0) OR 1=1)")]
    public void Daily_entries_query_follows_flavor_and_options(ExchangeSchemaFlavor flavor, DailyEntrySourceVariant variant,
        bool scanAll, bool cutoffs, bool observation, bool exact, string expected)
    {
        var dialect = new Dialect();
        var sql = DailyEntriesQueryBuilder.Build(Daily(flavor, variant, scanAll, cutoffs, observation, exact), dialect).CommandText;
        Assert.Contains(expected, sql);
        // The document-name filter appears exactly when scanAll is off, e.g. scanAll true must
        // drop " IN (@Document".
        Assert.Equal(!scanAll, sql.Contains(" IN (@Document", StringComparison.Ordinal));
        // Only an observation request ends with the observation ceiling and ascending id order, so
        // the ceiling is the last condition before the sort.
        Assert.Equal(observation, sql.EndsWith("AND entD.ID <= @ObservationCeiling ORDER BY entD.ID ASC;", StringComparison.Ordinal));
        AssertParameterized(sql, dialect);
    }

    [Fact]
    public void Daily_entries_query_rejects_invalid_requests()
    {
        var dialect = new Dialect();
        // Exchange has no detailed-account variant, a batch of 0 is out of range, and a cutoff for
        // an account outside the request is rejected.
        Assert.Throws<NotSupportedException>(() => DailyEntriesQueryBuilder.Build(Daily(ExchangeSchemaFlavor.Exchange, DailyEntrySourceVariant.DetailedAccount), dialect));
        Assert.Throws<ArgumentOutOfRangeException>(() => DailyEntriesQueryBuilder.Build(Daily(ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.StandardAccount, batch: 0), dialect));
        Assert.Throws<ArgumentException>(() => DailyEntriesQueryBuilder.Build(Daily(ExchangeSchemaFlavor.Companies, DailyEntrySourceVariant.StandardAccount, cutoffs: true, cutoffAccount: 1), dialect));
    }

    /// <summary>
    /// Companies and Exchange filter on different account columns, a required reference joins the
    /// sync table (outer when missing references are allowed, inner otherwise), and the
    /// incoming-currency option selects the incoming currency column.
    /// </summary>
    [Theory]
    [InlineData(ExchangeSchemaFlavor.Companies, false, false, false, true, "AND T.ExchangeAccountID IN (@AccountId0) AND T.ID <= @ReviewCeiling")]
    [InlineData(ExchangeSchemaFlavor.Exchange, false, false, false, true, "AND T.IncomingAccountID IN (@AccountId0) AND T.ID <= @ReviewCeiling")]
    [InlineData(ExchangeSchemaFlavor.Exchange, true, true, false, false, "LEFT OUTER JOIN dbo.tblSyncTransfers S")]
    [InlineData(ExchangeSchemaFlavor.Exchange, true, false, false, false, "INNER JOIN dbo.tblSyncTransfers S")]
    [InlineData(ExchangeSchemaFlavor.Exchange, false, false, true, false, "T.IncomingCurrencyID AS CurrencyId")]
    public void Transfers_receiving_query_follows_flavor_and_options(ExchangeSchemaFlavor flavor, bool referenceRequired,
        bool allowMissing, bool incomingCurrency, bool ceiling, string expected)
    {
        var dialect = new Dialect();
        // ReviewCeiling is set only for the rows that expect the ceiling predicate.
        var request = new TransferReceivingReadRequest(flavor, 9, new DateTime(2025, 1, 1), [Account], 50, incomingCurrency,
            referenceRequired, allowMissing, 2025) { ReviewCeiling = ceiling ? 99 : null };
        var sql = TransfersReceivingQueryBuilder.Build(request, dialect);
        Assert.Contains(expected, sql.CommandText);
        // The builder's reported ParameterOrder must equal the marker order in the text, so
        // callers can bind values by position.
        Assert.Equal(Markers(sql.CommandText), sql.ParameterOrder);
        AssertParameterized(sql.CommandText, dialect);
    }

    /// <summary>
    /// Each row pairs an operation and flavor with a fragment that only that pairing should
    /// produce, such as the outgoing table for Companies or the net points subquery for exchangers.
    /// </summary>
    [Theory]
    [InlineData(TransferSourceOperation.TransfersDelivering, ExchangeSchemaFlavor.Companies, true, "FROM dbo.tblOutgoingTransfers D")]
    [InlineData(TransferSourceOperation.TransfersDelivering, ExchangeSchemaFlavor.Exchange, false, "AND D.OutgoingAccountID IS NOT NULL")]
    [InlineData(TransferSourceOperation.TransfersIncoming, ExchangeSchemaFlavor.Exchange, false, "AND E.DocType IN (@DocumentName0)")]
    [InlineData(TransferSourceOperation.TransfersExchangers, ExchangeSchemaFlavor.Exchange, true, "SELECT np.AccountID FROM dbo.tblNetPointsAccounts np")]
    public void Transfer_operation_query_follows_operation_and_flavor(TransferSourceOperation operation, ExchangeSchemaFlavor flavor,
        bool scanAll, string expected)
    {
        var dialect = new Dialect();
        var sql = TransferOperationQueryBuilder.Build(Operation(operation, flavor, scanAll), dialect);
        Assert.Contains(expected, sql.CommandText);
        Assert.Equal(Markers(sql.CommandText), sql.ParameterOrder);
        AssertParameterized(sql.CommandText, dialect);
    }

    /// <summary>
    /// Builds a transfer-operation request with one account and document name DOC-9 unless
    /// overridden; reference, manual query and account list are the knobs the rejection and lookup
    /// tests turn.
    /// </summary>
    private static TransferOperationReadRequest Operation(TransferSourceOperation operation, ExchangeSchemaFlavor flavor,
        bool scanAll = false, int batch = 50, string? reference = null, ManualTransferQuery? manual = null, long[]? accounts = null) =>
        new(operation, flavor, 9, new DateTime(2025, 1, 1), accounts ?? [Account], scanAll, ["DOC-9"], batch, false, reference, manual);

    /// <summary>
    /// A reference or manual query wraps the normal query in SELECT TOP over a derived table named
    /// matched: a reference matches any of three number columns in ascending id order, a manual
    /// cursor pages backwards by date then id, and an exact id picks one transfer.
    /// </summary>
    [Theory]
    [InlineData("REF-77", false, false, "WHERE (matched.PublicNumber = @ReferencePublic OR CONVERT(nvarchar(64), matched.DisplayNumber) = @ReferenceDocument OR matched.ReferenceExpress = @ReferenceExpress) ORDER BY matched.TransferId ASC;")]
    [InlineData(null, true, false, "WHERE (matched.BusinessDate < @BeforeDate OR (matched.BusinessDate = @BeforeDateEqual AND matched.TransferId < @BeforeTransferId)) ORDER BY matched.BusinessDate DESC, matched.TransferId DESC;")]
    [InlineData(null, false, true, "WHERE matched.TransferId = @ExactTransferId ORDER BY matched.BusinessDate DESC, matched.TransferId DESC;")]
    public void Reference_and_manual_lookups_wrap_the_page(string? reference, bool cursor, bool exact, string expected)
    {
        var dialect = new Dialect();
        // The cursor case passes a date plus transfer id 40, and the exact case passes only
        // ExactTransferId 40.
        var manual = cursor ? new ManualTransferQuery(new DateTime(2025, 2, 1), 40) : exact ? new ManualTransferQuery(ExactTransferId: 40) : null;
        var sql = TransferOperationQueryBuilder.Build(
            Operation(TransferSourceOperation.TransfersDelivering, ExchangeSchemaFlavor.Exchange, reference: reference, manual: manual), dialect);
        Assert.StartsWith("SELECT TOP (@BatchSize) matched.* FROM (SELECT", sql.CommandText);
        Assert.EndsWith(expected, sql.CommandText);
        Assert.Equal(Markers(sql.CommandText), sql.ParameterOrder);
        AssertParameterized(sql.CommandText, dialect);
    }

    [Fact]
    public void Document_filter_with_no_allowed_documents_matches_no_row()
    {
        var dialect = new Dialect();
        // An empty allowed-documents list must turn into an always-false condition, since an empty
        // IN list is a syntax error in SQL Server.
        var transfers = TransferOperationQueryBuilder.Build(
            Operation(TransferSourceOperation.TransfersIncoming, ExchangeSchemaFlavor.Exchange) with { AllowedDocumentNames = [] }, dialect).CommandText;
        var entries = DailyEntriesQueryBuilder.Build(
            Daily(ExchangeSchemaFlavor.Exchange, DailyEntrySourceVariant.StandardAccount) with { AllowedDocumentNames = [] }, dialect).CommandText;
        foreach (var sql in new[] { transfers, entries })
        {
            Assert.Contains(" AND 1 = 0", sql);
            Assert.DoesNotContain("IN ()", sql);
        }
    }

    [Fact]
    public void Transfer_queries_reject_invalid_requests()
    {
        var dialect = new Dialect();
        // Incoming transfers are not supported for Companies, a batch of 1001 is out of range, a
        // reference lookup across two accounts is refused, and a manual cursor with a date but no
        // transfer id is refused.
        Assert.Throws<NotSupportedException>(() => TransferOperationQueryBuilder.Build(Operation(TransferSourceOperation.TransfersIncoming, ExchangeSchemaFlavor.Companies), dialect));
        Assert.Throws<ArgumentOutOfRangeException>(() => TransferOperationQueryBuilder.Build(Operation(TransferSourceOperation.TransfersDelivering, ExchangeSchemaFlavor.Exchange, batch: 1001), dialect));
        Assert.Throws<ArgumentException>(() => TransferOperationQueryBuilder.Build(Operation(TransferSourceOperation.TransfersDelivering, ExchangeSchemaFlavor.Exchange, reference: "REF-77", accounts: [1, 2]), dialect));
        Assert.Throws<ArgumentException>(() => TransferOperationQueryBuilder.Build(Operation(TransferSourceOperation.TransfersDelivering, ExchangeSchemaFlavor.Exchange, manual: new ManualTransferQuery(new DateTime(2025, 2, 1))), dialect));
    }

    /// <summary>
    /// An ordinary end date binds the next midnight with a strict comparison, e.g. 2025-03-01 binds
    /// 2025-03-02 so every time on the 1st matches; 9999-12-31 has no next day in DateTime, so the
    /// date part is compared inclusively and the day itself is bound.
    /// </summary>
    [Theory]
    [InlineData(2025, 3, 1, "e.TheDate < @End", "2025-03-02")]
    [InlineData(9999, 12, 31, "CONVERT(date, e.TheDate) <= @End", "9999-12-31")]
    public void Business_date_bound_covers_the_whole_end_day(int year, int month, int day, string predicate, string parameter)
    {
        var end = new BusinessDate(year, month, day);
        Assert.Equal(predicate, BusinessDateSqlBoundary.Predicate("e.TheDate", "@End", end));
        Assert.Equal(DateTime.Parse(parameter), BusinessDateSqlBoundary.Parameter(end));
    }
}
