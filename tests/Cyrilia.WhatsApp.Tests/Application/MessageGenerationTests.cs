/*
 * Exercises the message generation use cases against in-memory stubs. The daily entry tests
 * serialize a shared candidate into a JSON snapshot and plan a destination from a policy and
 * document rules. They then run generation through a real renderer chain and inspect the drafts
 * the stub store captured. The transfer tests feed one pending context with a chosen destination
 * and check whether a template draft is queued or the event is blocked. The observation test
 * checks how the stored cycle and the source boundary shape the read request and the saved page.
 */
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Rendering;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Application;

public class MessageGenerationTests
{
    /// <summary>
    /// Shared candidate used by the daily entry tests and returned by the observation source stub.
    /// Tests derive variants with a `with` expression, as the debit test does for Amount, so this
    /// instance itself is never changed.
    /// </summary>
    private static readonly DailyEntryCandidate Entry = new(DailyEntrySourceVariant.StandardAccount, 10, 120, 55, 55, null, 250m, 900m, 1,
        "note", new DateTime(2026, 1, 5), 1, 4, "قبض", 77, null, null, "ريال", "أحمد", "A-1", "", "user", "ledger-a", true, ExchangeSchemaFlavor.Companies);

    /// <summary>
    /// Store stub that hands back the same single context on every load, whatever the batch size.
    /// It records each draft, and because InsertIfNewAsync always returns true, every draft counts
    /// as newly inserted.
    /// </summary>
    private sealed class DailyStore(DailyEntryGenerationContext context) : IDailyEntryMessageStore
    {
        public List<OutboundMessageDraft> Drafts { get; } = [];
        public Task<IReadOnlyList<DailyEntryGenerationContext>> LoadPendingAsync(int batchSize, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<DailyEntryGenerationContext>>([context]);
        public Task<bool> InsertIfNewAsync(OutboundMessageDraft draft, CancellationToken cancellationToken) { Drafts.Add(draft); return Task.FromResult(true); }
        public Task MarkEventGeneratedAsync(long businessEventId, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Resolver stub that finds no stored design for any report code. The attachment test still
    /// expects a PNG, so rendering has to succeed without a resolved template.
    /// </summary>
    private sealed class NoDesigns : IDocumentTemplateResolver
    {
        public Task<ResolvedDocumentTemplate?> ResolveAsync(string reportCode, CancellationToken cancellationToken) => Task.FromResult<ResolvedDocumentTemplate?>(null);
    }

    [Fact]
    public async Task Daily_entry_destination_with_a_local_file_rule_queues_text_and_a_rendered_attachment()
    {
        // The snapshot wraps the candidate under a DailyEntry property, and the planner, the
        // template mapper and the document builder all read it from this JSON.
        string snapshot = JsonSerializer.Serialize(new { DailyEntry = Entry });
        var policy = new DailyEntryDestinationPolicy(RecipientType.PrivatePhone, "967712345678", true, TransferDeliveryContentMode.TextAndFile,
            RenderOutputFormat.Png, null, "AccountOperationSetting");
        var rule = new DailyEntryDocumentRule(1, DailyEntryRuleScope.Account, 3, null, DailyEntryDirection.Positive, true,
            TemplateDeliveryBinding.Local(ManualTemplateDocumentKind.DailyEntryNotice));
        // Plan returns either a destination or a blocking reason. A null blocked value is what
        // makes the null-forgiving use of destination below valid.
        var (destination, blocked) = DailyEntryDestinationPlanner.Plan(policy, 3, [rule], snapshot, 8, "قيد {الحساب}", null, "Cyrilia", null);
        Assert.Null(blocked);
        // The context carries the planned destination and the same snapshot, so generation sees
        // exactly what the planner saw.
        var store = new DailyStore(new(1, [1], snapshot, DailyEntryGenerationDisposition.Generate, "", 3, [destination!], "Cyrilia"));

        // The attachment use case wraps the versioned renderer over the empty resolver and the
        // structured renderer, which is the path that produces the rendered file.
        var result = await new GenerateDailyEntryMessagesUseCase(store, attachments: new RenderDailyEntryAttachmentsUseCase(
            new VersionedDocumentRenderer(new NoDesigns(), new SkiaStructuredDocumentRenderer()))).ExecuteAsync(10, CancellationToken.None);

        Assert.Equal(1, result.MessagesInserted);
        var draft = Assert.Single(store.Drafts);
        Assert.NotEmpty(draft.MessageText);
        Assert.Equal("image/png", draft.Attachment!.Document.Rendered.ContentType);
    }

    [Fact]
    public void Daily_entry_debit_keeps_its_direction_in_template_values_and_document()
    {
        // Only the amount changes sign, so any difference in the output comes from the debit
        // direction.
        string snapshot = JsonSerializer.Serialize(new { DailyEntry = Entry with { Amount = -250m } });

        var values = DailyEntryTemplatePayloadMapper.Values(snapshot, false);
        var document = DailyEntryDocumentBuilder.Build(snapshot, false, "Cyrilia");

        // A stored amount of -250 is expected as a positive 250 paired with a direction label, so
        // the sign moves into words instead of staying in the number.
        Assert.Equal((250m, "عليكم"), ((decimal)values["amount"]!, (string)values["movement_direction"]!));
        // The built document must show the same direction label in a field of its first section,
        // matching the template values.
        Assert.Contains(document.Sections[0].Fields, field => field.Value == "عليكم");
    }

    /// <summary>
    /// Transfer store stub that serves one pending context holding the given destination and
    /// records inserted drafts. Every insert reports success and marking the event is a no-op.
    /// </summary>
    private sealed class TransferStore(TransferGenerationDestination destination) : ITransferMessageStore
    {
        public List<TransferOutboundMessageDraft> Drafts { get; } = [];
        public Task<IReadOnlyList<TransferGenerationContext>> LoadPendingAsync(int batchSize, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<TransferGenerationContext>>([new(1, [1], TransferGenerationDisposition.Generate, "", 3,
                new("TransferOutgoing", 42, 55, 100m, 900m, 1, "ريال", new DateTime(2026, 1, 5), "أحمد", "A-1", "P-42", 42, "علي", "سالم",
                    "صنعاء", "عدن", null, 0m, null, null), [destination], "Cyrilia")]);
        public Task<bool> InsertIfNewAsync(TransferOutboundMessageDraft draft, CancellationToken cancellationToken) { Drafts.Add(draft); return Task.FromResult(true); }
        public Task MarkEventGeneratedAsync(long businessEventId, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Builds a private-phone destination with PDF output, so each test varies only the content
    /// mode and the template binding.
    /// </summary>
    private static TransferGenerationDestination Transfer(TransferDeliveryContentMode mode, TemplateDeliveryBinding? binding) =>
        new(8, "حوالة", RecipientType.PrivatePhone, "967712345678", false, mode, RenderOutputFormat.Pdf, binding);

    [Fact]
    public async Task Transfer_destination_bound_to_a_provider_template_queues_the_template()
    {
        // The revision's variable schema requires a numeric amount and declares a string caption.
        // Its output mapping fills the PDF caption from message_caption.
        var revision = new ProviderTemplateRevision(Guid.NewGuid(), 1, true,
            """{"amount":{"kind":"Number","required":true},"message_caption":{"kind":"String"}}""",
            """{"documentType":"TransferOutgoing","outputs":{"Pdf":{"caption":"{{message_caption}}"}}}""");
        var binding = new TemplateDeliveryBinding(ManualTemplateDocumentKind.TransferOutgoing, DocumentDeliveryMethod.BelritraTemplate,
            new ProviderTemplateItem(Guid.NewGuid(), "transfer", "transfer", true, revision.Id), revision, ProviderTemplateOutputType.Pdf,
            TemplateDeliveryBinding.MappingV1);
        var store = new TransferStore(Transfer(TransferDeliveryContentMode.TextAndFile, binding));

        var result = await new GenerateTransferMessagesUseCase(store).ExecuteAsync(10, CancellationToken.None);

        Assert.Equal(1, result.MessagesInserted);
        var draft = Assert.Single(store.Drafts);
        // With a provider template bound, the draft is expected to carry the template name and
        // variables and no locally rendered attachment.
        Assert.Null(draft.Attachment);
        Assert.Equal("transfer", draft.Template!.TemplateName);
        using var variables = JsonDocument.Parse(draft.Template.VariablesJson);
        Assert.Equal(100m, variables.RootElement.GetProperty("amount").GetDecimal());
        // message_caption is expected to hold the caption string that the Transfer helper passed
        // to the destination.
        Assert.Equal("حوالة", variables.RootElement.GetProperty("message_caption").GetString());
    }

    [Fact]
    public async Task Transfer_destination_that_needs_a_document_and_got_none_is_blocked()
    {
        // FileOnly needs a document, but there is no template binding and no renderer is supplied.
        // The event is expected to be counted as blocked with no draft written.
        var store = new TransferStore(Transfer(TransferDeliveryContentMode.FileOnly, null));

        var result = await new GenerateTransferMessagesUseCase(store, renderer: null).ExecuteAsync(10, CancellationToken.None);

        Assert.Equal((0, 1), (result.MessagesInserted, result.EventsBlocked));
        Assert.Empty(store.Drafts);
    }

    /// <summary>
    /// Source stub whose boundary reports a ceiling of 150. It keeps the last read request so the
    /// test can inspect what the use case asked for.
    /// </summary>
    private sealed class Source : IDailyEntryObservationSource
    {
        public DailyEntryReadRequest? Request { get; private set; }
        public Task<DailyEntrySourceBoundary> ReadBoundaryAsync(CancellationToken ct) => Task.FromResult(new DailyEntrySourceBoundary("ledger-a", 150));
        public Task<IReadOnlyList<DailyEntryCandidate>> ReadBatchAsync(DailyEntryReadRequest request, CancellationToken cancellationToken)
        { Request = request; return Task.FromResult<IReadOnlyList<DailyEntryCandidate>>([Entry]); }
    }

    private sealed class Observations : IDailyEntryObservationStore
    {
        /// <summary>
        /// Captures the fast flag, the completed flag and the ceiling passed to SavePageAsync, and
        /// stays null until a page is saved.
        /// </summary>
        public (bool Fast, bool Completed, long Ceiling)? Saved { get; private set; }
        /// <summary>
        /// Every load returns a cycle whose stored positions are 100, which places the source
        /// ceiling of 150 above them.
        /// </summary>
        public Task<DailyEntryObservationCycle> LoadCycleAsync(DailyEntryObservationScope scope, DateTime coverageStart, long ceiling, CancellationToken ct) =>
            Task.FromResult(new DailyEntryObservationCycle(scope, coverageStart, 100, 100, 0, 100, 3));
        public Task<bool> SavePageAsync(DailyEntryObservationCycle cycle, IReadOnlyList<DailyEntryCandidate> rows, bool fast, bool completed, long ceiling, CancellationToken ct)
        { Saved = (fast, completed, ceiling); return Task.FromResult(true); }
    }

    [Fact]
    public async Task Observation_page_above_the_fast_cursor_advances_the_cycle_to_the_source_ceiling()
    {
        var source = new Source();
        var store = new Observations();

        Assert.True(await new DailyEntryObservationCycleUseCase(source, store).ExecuteAsync(new DailyEntryReadRequest(ExchangeSchemaFlavor.Companies,
            DailyEntrySourceVariant.StandardAccount, DailyEntryCursor.Start, DateTime.Today, [55], true, [], [], 10), CancellationToken.None));

        // The read is expected in observation mode, starting at detail 100 from the stored cycle
        // and capped at the source's 150.
        Assert.Equal((true, 100L, 150L), (source.Request!.ObservationMode, source.Request.Cursor.DetailId, source.Request.ObservationCeiling));
        // The saved page is expected to be marked fast and completed, with the cycle advanced to
        // the source ceiling of 150.
        Assert.Equal((true, true, 150L), store.Saved);
    }
}
