/*
 * Checks small pure rules inside the SQL Server stores: setting parsing, SQL syntax, recipient
 * masking, import classification, event snapshot reading, source readiness and reply addressing.
 * Each test calls one static helper directly with chosen inputs and needs no database.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Domain.AutoReply;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.SqlServer;

public class StoresRulesTests
{
    /// <summary>
    /// Padding and case are tolerated. Words other than the accepted ones, and null, give null
    /// rather than false.
    /// </summary>
    [Theory]
    [InlineData("1", true)]
    [InlineData(" True ", true)]
    [InlineData("0", false)]
    [InlineData("yes", null)]
    [InlineData(null, null)]
    public void Product_setting_booleans_accept_words_and_digits(string? value, bool? expected) =>
        Assert.Equal(expected, ProductSettingReader.ParseBoolean(value));

    [Fact]
    public void Message_details_statement_parses()
    {
        // The statement must parse cleanly as T-SQL 160, with quoted identifiers on.
        new TSql160Parser(true).Parse(new StringReader(MessageReadStore.DetailsSql), out var errors);
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData("967711223344", "********3344")]
    [InlineData("1234", "****")]
    public void Report_recipients_keep_only_the_last_four_characters(string recipient, string expected) =>
        Assert.Equal(expected, MessageReportingStore.MaskRecipient(recipient));

    [Theory]
    [InlineData(false, false, false, false, AccountImportStatus.New, AccountImportReasonCodes.NewAccount)]
    [InlineData(true, true, false, false, AccountImportStatus.Conflict, AccountImportReasonCodes.LegacySourceRequiresReview)]
    [InlineData(true, false, true, false, AccountImportStatus.Restorable, AccountImportReasonCodes.AccountDeleted)]
    [InlineData(true, false, false, true, AccountImportStatus.Existing, AccountImportReasonCodes.SourceDataChanged)]
    [InlineData(true, false, false, false, AccountImportStatus.Existing, AccountImportReasonCodes.ExistingMatch)]
    public void Import_preview_classifies_the_stored_match(bool found, bool legacy, bool deleted, bool renamed,
        AccountImportStatus status, string reason)
    {
        // A stored account "100" is matched against " 100 " with spaces. Only one flag is set per
        // case, so the cases test each outcome alone.
        var match = found ? new AccountImportStore.AccountMatch(5, "100", "Old name", deleted, legacy, new byte[8]) : null;
        Assert.Equal((status, reason), AccountImportStore.Classify(match, " 100 ", renamed ? "New name" : "Old name"));
    }

    [Fact]
    public void Transfer_snapshot_is_read_from_the_event_envelope_with_the_event_type()
    {
        // The event type comes from the argument. The transfer fields come from the nested
        // Transfer object inside the versioned envelope.
        var snapshot = TransferMessageStore.ReadSnapshot("TransferDisbursed",
            """{"Version":3,"Transfer":{"TransferId":42,"AccountId":7,"Amount":10.5,"CurrencyName":"USD","BusinessDate":"2024-01-02T00:00:00"}}""");
        Assert.Equal(("TransferDisbursed", 42L, 7L, 10.5m, "USD"),
            (snapshot.EventType, snapshot.TransferId, snapshot.AccountId, snapshot.Amount, snapshot.CurrencyName));
    }

    [Theory]
    [InlineData(null, null, true, false)]
    [InlineData(true, true, true, false)]
    [InlineData(false, true, false, true)]
    [InlineData(true, false, false, false)]
    public void Daily_entry_source_check_follows_the_latest_observation(bool? posted, bool? eligible, bool ready, bool retry)
    {
        // No observation is ready. Posted and eligible is ready. Eligible but unposted means
        // retry. Posted but ineligible is neither ready nor retried.
        var check = DailyEntrySourceVerifier.Check(posted is null ? null : (posted.Value, eligible!.Value));
        Assert.Equal((ready, retry), (check.Ready, check.Retry));
    }

    [Theory]
    [InlineData(IncomingConversationType.Group, RecipientType.Group, "group@g.us")]
    [InlineData(IncomingConversationType.Private, RecipientType.PrivatePhone, "967700000001")]
    public void Auto_reply_answers_in_the_conversation_it_came_from(IncomingConversationType conversation, RecipientType type, string address)
    {
        // Group requests answer the group address. Private requests answer the first phone field,
        // "967700000001".
        var request = new ClaimedAutoReplyRequest(1, 2, 3, "System.Menu", AutoReplyHandlerKind.System, "", null, "menu", "", 1, Guid.NewGuid(),
            conversation, "967700000001", "967700000002", "group@g.us", "m1", "967700000009");
        Assert.Equal((type, address), AutoReplyRequestQueueStore.Recipient(request));
    }
}
