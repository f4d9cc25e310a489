/*
 * Tracks which DailyEntry source rows have been seen for a scope and turns newly posted, eligible
 * rows into BusinessEvent records. LoadCycleAsync creates or reads the scope row, which holds the
 * cursors, the ceilings and a Revision counter. The caller passes that cycle back to SavePageAsync
 * with each page of rows. SavePageAsync uses the Revision for an optimistic check, records each
 * row's fingerprint and review state, asks EligibleAsync whether the account and document settings
 * allow an event, then advances a cursor and bumps the Revision. Each public call runs in its own
 * serializable transaction, so a page is stored whole or not at all.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Every statement goes through Q, so it runs on the connection and transaction opened by the
/// calling method.
/// </summary>
public sealed class DailyEntryObservationStore(ISqlConnectionFactory factory,
    ISqlCommandDialect dialect) : IDailyEntryObservationStore
{
    public async Task<DailyEntryObservationCycle> LoadCycleAsync(
        DailyEntryObservationScope scope, DateTime coverageStart,
        long ceiling, CancellationToken ct)
    {
        await using var c = await factory.OpenAsync(ct).ConfigureAwait(false);
        // Serializable isolation together with UPDLOCK,HOLDLOCK on the existence check stops two
        // concurrent loads from both inserting the same scope row.
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // A new scope starts with FastCursor and ReviewCeiling at the given ceiling, ReviewCursor
        // at 0 and Revision at 0. Rows up to that ceiling are then reached only by the review
        // pass.
        await using (var cmd = Q(c, tx, """
            IF NOT EXISTS(SELECT 1 FROM dbo.DailyEntryObservationScope WITH(UPDLOCK,HOLDLOCK) WHERE ScopeKey=@Scope)
                INSERT dbo.DailyEntryObservationScope(ScopeKey,CoverageStart,InitialCeiling,FastCursor,ReviewCursor,ReviewCeiling,Revision)
                VALUES(@Scope,@Start,@Ceiling,@Ceiling,0,@Ceiling,0);
            """, ("Scope", DbType.String, scope.Key),
            ("Start", DbType.DateTime, coverageStart),
            ("Ceiling", DbType.Int64, ceiling)))
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        DailyEntryObservationCycle result;
        await using (var cmd2 = Q(c, tx, """
            SELECT CoverageStart,InitialCeiling,FastCursor,ReviewCursor,ReviewCeiling,Revision
            FROM dbo.DailyEntryObservationScope WHERE ScopeKey=@Scope;
            """, ("Scope", DbType.String, scope.Key)))
        await using (var r = await cmd2.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // The read result is not checked because the insert above guarantees a row inside this
            // transaction.
            await r.ReadAsync(ct).ConfigureAwait(false);
            result = new DailyEntryObservationCycle(scope, r.GetDateTime(0),
                r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4),
                r.GetInt64(5));
        }
        // The insert of a new scope is kept only by this commit.
        tx.Commit();
        return result;
    }

    public async Task<bool> SavePageAsync(DailyEntryObservationCycle cycle,
        IReadOnlyList<DailyEntryCandidate> rows, bool fast, bool completed,
        long ceiling, CancellationToken ct)
    {
        await using var c = await factory.OpenAsync(ct).ConfigureAwait(false);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // Locks the scope row until commit, so a concurrent save for the same scope waits here
        // instead of interleaving cursor updates.
        await using var revisionCommand = Q(c, tx,
            "SELECT Revision FROM dbo.DailyEntryObservationScope WITH(UPDLOCK,HOLDLOCK) WHERE ScopeKey=@Scope;",
            ("Scope", DbType.String, cycle.Scope.Key));
        // If another save has already bumped the Revision, the caller's cycle is stale and nothing
        // is written; the caller gets false.
        if (Convert.ToInt64(await revisionCommand.ExecuteScalarAsync(ct)
            .ConfigureAwait(false)) != cycle.Revision) return false;
        // The fast pass continues from FastCursor and the review pass from ReviewCursor. Each row
        // must lie strictly above the previous one.
        var after = fast ? cycle.FastCursor : cycle.ReviewCursor;
        foreach (var row in rows)
        {
            // A row from another source, variant or schema flavor, or out of order, or above the
            // ceiling, aborts the whole page. The uncommitted transaction then discards any work
            // done for earlier rows.
            if (row.SourceIdentity != cycle.Scope.SourceIdentity ||
                row.SourceVariant != cycle.Scope.Variant ||
                row.SchemaFlavor != cycle.Scope.SchemaFlavor ||
                row.DetailId <= after || row.DetailId > ceiling)
                throw new InvalidOperationException("Invalid DailyEntry observation page.");
            after = row.DetailId;
            var fingerprint = DailyEntryObservationFingerprint.Create(row);
            // These defaults describe a row that has never been observed.
            byte[]? previous = null; var posted = false; var wasEligible = false;
            long? eventId = null; string? review = null;
            await using (var c1 = Q(c, tx, """
                SELECT Fingerprint,IsPosted,WasEligible,BusinessEventId,ReviewReason
                FROM dbo.DailyEntryObservation WHERE ScopeKey=@Scope AND DetailId=@Detail;
                """, ("Scope", DbType.String, cycle.Scope.Key),
                ("Detail", DbType.Int64, row.DetailId)))
            await using (var r = await c1.ExecuteReaderAsync(ct)
                .ConfigureAwait(false))
                if (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    previous = (byte[])r[0]; posted = r.GetBoolean(1);
                    wasEligible = r.GetBoolean(2);
                    eventId = r.IsDBNull(3) ? null : r.GetInt64(3);
                    review = r.IsDBNull(4) ? null : r.GetString(4);
                }
            // Eligibility is judged against the higher of FastCursor and this page's ceiling. That
            // value becomes the new coverage start when an account's policy changes.
            var eligible = await EligibleAsync(c, tx, cycle.Scope, row,
                Math.Max(cycle.FastCursor, ceiling), ct).ConfigureAwait(false);
            // Because && binds tighter than ||, this fires either when a stored fingerprint
            // differs from the current one, or when a row once seen as posted is now unposted.
            if (previous is not null && !previous.SequenceEqual(fingerprint) ||
                posted && !row.IsPosted)
            {
                review = "DailyEntrySourceChanged";
                await using var c2 = Q(c, tx, """
                    INSERT dbo.DailyEntrySourceChange(ScopeKey,DetailId,PreviousFingerprint,CurrentFingerprint,Reason,ObservedUtc)
                    VALUES(@Scope,@Detail,@Previous,@Current,@Reason,SYSUTCDATETIME());
                    """, ("Scope", DbType.String, cycle.Scope.Key),
                    ("Detail", DbType.Int64, row.DetailId),
                    ("Previous", DbType.Binary, previous),
                    ("Current", DbType.Binary, fingerprint),
                    ("Reason", DbType.String, review));
                await c2.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // A posted row first seen at or below InitialCeiling already existed when coverage
            // began, so it is marked for review instead of producing an event. ??= keeps any
            // earlier reason.
            if (previous is null && row.IsPosted &&
                row.DetailId <= cycle.InitialCeiling)
                review ??= "DailyEntryHistoricalReview";
            // A stored review reason carries over from the previous observation and permanently
            // blocks event creation. An event is made only once: either for a new row above
            // InitialCeiling, or for a row that was seen unposted and eligible before and is now
            // posted.
            if ((review is null && eventId is null && eligible && row.IsPosted &&
                 row.Amount != 0 &&
                 (previous is null && row.DetailId > cycle.InitialCeiling ||
                  previous is not null && !posted && wasEligible)))
            {
                var prepared = DailyEntryEventFactory.Create(row);
                string? existingPayload = null;
                // The event key comes from the row, so a matching BusinessEvent may already exist.
                // The lock keeps another transaction from inserting the same key before this one
                // commits.
                await using (var c3 = Q(c, tx, """
                    SELECT e.BusinessEventId,s.PayloadText FROM dbo.BusinessEvent e WITH(UPDLOCK,HOLDLOCK)
                    JOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId=e.BusinessDocumentSnapshotId
                    WHERE e.BusinessEventKey=@Key;
                    """, ("Key", DbType.Binary, prepared.BusinessEventKey)))
                await using (var r = await c3.ExecuteReaderAsync(ct).ConfigureAwait(false))
                    if (await r.ReadAsync(ct).ConfigureAwait(false))
                    {
                        eventId = r.GetInt64(0); existingPayload = r.GetString(1);
                    }
                if (existingPayload is not null)
                {
                    // An existing event is reused only if the DailyEntry inside its stored payload
                    // has the same fingerprint as the current row. Otherwise the row goes to
                    // review and no event id is linked.
                    using var payload = JsonDocument.Parse(existingPayload);
                    var recorded = JsonSerializer.Deserialize<DailyEntryCandidate>(
                        payload.RootElement.GetProperty("DailyEntry").GetRawText());
                    if (recorded is null || !DailyEntryObservationFingerprint.Create(recorded)
                        .SequenceEqual(fingerprint))
                    {
                        review = "DailyEntryLegacyIdentityReview";
                        eventId = null;
                    }
                }
                else
                {
                    // The snapshot is inserted first so that its identity can be stored on the
                    // event. The final SCOPE_IDENTITY returns the event's id, which
                    // ExecuteScalarAsync reads.
                    await using var c4 = Q(c, tx, """
                        INSERT dbo.BusinessDocumentSnapshot(SnapshotVersion,PayloadText,PayloadHash,CreatedUtc) VALUES(@Version,@Payload,@Hash,SYSUTCDATETIME());
                        DECLARE @Snapshot bigint;SET @Snapshot=SCOPE_IDENTITY();
                        INSERT dbo.BusinessEvent(EventType,SourceCode,SourcePrimaryId,BusinessEventKey,BusinessDocumentSnapshotId,State,CreatedUtc)
                        VALUES(N'DailyEntry',@Code,@Primary,@Key,@Snapshot,1,SYSUTCDATETIME());
                        SELECT CAST(SCOPE_IDENTITY() AS bigint);
                        """, ("Version", DbType.Int32, prepared.SnapshotVersion),
                        ("Payload", DbType.String, prepared.SnapshotPayload),
                        ("Hash", DbType.Binary, prepared.SnapshotHash),
                        ("Code", DbType.String, prepared.SourceCode),
                        ("Primary", DbType.String, prepared.SourcePrimaryId),
                        ("Key", DbType.Binary, prepared.BusinessEventKey));
                    eventId = Convert.ToInt64(await c4.ExecuteScalarAsync(ct).ConfigureAwait(false));
                }
            }
            // Upserts the observation with the current fingerprint, eligibility, event link and
            // review reason. The next save compares against these stored values.
            await using (var c5 = Q(c, tx, """
                IF EXISTS(SELECT 1 FROM dbo.DailyEntryObservation WHERE ScopeKey=@Scope AND DetailId=@Detail)
                    UPDATE dbo.DailyEntryObservation SET EntryId=@Entry,Fingerprint=@Fingerprint,IsPosted=@Posted,
                        WasEligible=@Eligible,BusinessEventId=@Event,ReviewReason=@Reason,LastObservedUtc=SYSUTCDATETIME()
                    WHERE ScopeKey=@Scope AND DetailId=@Detail;
                ELSE
                    INSERT dbo.DailyEntryObservation(ScopeKey,DetailId,EntryId,Fingerprint,IsPosted,WasEligible,BusinessEventId,ReviewReason,LastObservedUtc)
                    VALUES(@Scope,@Detail,@Entry,@Fingerprint,@Posted,@Eligible,@Event,@Reason,SYSUTCDATETIME());
                """, ("Scope", DbType.String, cycle.Scope.Key),
                ("Detail", DbType.Int64, row.DetailId),
                ("Entry", DbType.Int64, row.EntryId),
                ("Fingerprint", DbType.Binary, fingerprint),
                ("Posted", DbType.Boolean, row.IsPosted),
                ("Eligible", DbType.Boolean, eligible),
                ("Event", DbType.Int64, eventId),
                ("Reason", DbType.String, review)))
                await c5.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // Worked values: a fast page that ends at detail 150, not completed, sets FastCursor to
        // 150. A completed fast pass jumps FastCursor to the ceiling. A completed review pass
        // resets ReviewCursor to 0, raises ReviewCeiling to max(ReviewCeiling, FastCursor) (for
        // example max(500,800)=800), and stamps LastCompletedUtc.
        await using (var c6 = Q(c, tx, fast
            ? "UPDATE dbo.DailyEntryObservationScope SET FastCursor=@After,Revision=Revision+1 WHERE ScopeKey=@Scope;"
            : """
              UPDATE dbo.DailyEntryObservationScope SET ReviewCursor=@After,ReviewCeiling=@Ceiling,
                  LastCompletedUtc=CASE WHEN @Complete=1 THEN SYSUTCDATETIME() ELSE LastCompletedUtc END,Revision=Revision+1 WHERE ScopeKey=@Scope;
              """, ("Scope", DbType.String, cycle.Scope.Key),
            ("After", DbType.Int64, completed ? fast ? ceiling : 0 : after),
            ("Ceiling", DbType.Int64, completed
                ? Math.Max(cycle.ReviewCeiling, cycle.FastCursor)
                : cycle.ReviewCeiling),
            ("Complete", DbType.Boolean, completed)))
            await c6.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // Rows, events and the cursor move become visible together. Only this path returns true.
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Returns true only if exactly one enabled account setting matches the row, a document rule or
    /// AllDocumentsEnabled permits it, and the row lies above the account's stored coverage start.
    /// As a side effect, it writes that coverage start.
    /// </summary>
    private async Task<bool> EligibleAsync(DbConnection c, DbTransaction tx,
        DailyEntryObservationScope scope, DailyEntryCandidate row,
        long ceiling, CancellationToken ct)
    {
        var matches = new List<(long Id, long Start, long Revision, bool All)>();
        await using (var cmd = Q(c, tx, """
            SELECT a.NotificationAccountId,s.DailyEntryStartDetailId,s.AllDocumentsEnabled,a.SourceIdentity,a.SourceSchema,a.SourceAccountKey,a.AccountName,a.AccountNumber,s.DailyEntryEligibilityRevision
            FROM dbo.NotificationAccount a JOIN dbo.AccountOperationSetting s ON s.NotificationAccountId=a.NotificationAccountId
            WHERE a.ExchangeAccountId=@Account AND a.IsEnabled=1 AND s.OperationCode=N'DailyEntry' AND s.IsEnabled=1 AND s.DailyEntryStartDetailId IS NOT NULL;
            """, ("Account", DbType.String, row.AccountId.ToString(CultureInfo.InvariantCulture))))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var sourceIdentity = r.GetString(3); var schema = r.GetString(4);
                var sourceAccount = r.GetString(5);
                var renamed = r.IsDBNull(6) ? "" : r.GetString(6);
                var number = r.IsDBNull(7) ? "" : r.GetString(7);
                // An account matches on the source schema and account key, and either on this
                // scope's source identity or, for LEGACY-UNSCOPED accounts, on non-empty trimmed
                // account number and name equal to the row's. A null row account number never
                // matches.
                if (schema == "dbo.tblAccounts" &&
                    sourceAccount == row.AccountId.ToString(CultureInfo.InvariantCulture) && (sourceIdentity == scope.SourceIdentity || sourceIdentity == "LEGACY-UNSCOPED"
                    && number.Length > 0 && renamed.Length > 0
                    && number.Trim() == row.AccountNumber?.Trim()
                    && renamed.Trim() == row.AccountName.Trim()))
                    matches.Add((r.GetInt64(0), r.GetInt64(1), r.GetInt64(8), r.GetBoolean(2)));
            }
        // No match and several matches are both treated as not eligible.
        if (matches.Count != 1) return false;
        var (id, start, revision, all) = matches[0];
        var documents = new List<string>();
        // A document rule can only add permission on top of AllDocumentsEnabled. Disabled rules
        // never remove it.
        var allowed = all;
        await using (var cmd = Q(c, tx, """
            SELECT SourceDocumentId,SourceDocumentName,IsEnabled FROM dbo.AccountDocumentSetting WHERE NotificationAccountId=@Account AND OperationCode=N'DailyEntry' ORDER BY AccountDocumentSettingId;
            """, ("Account", DbType.Int64, id)))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var number = r.IsDBNull(0) ? (long?)null : r.GetInt64(0);
                var name = r.IsDBNull(1) ? "" : r.GetString(1);
                var enabled = r.GetBoolean(2);
                documents.Add(number + ":" + name + ":" + enabled);
                // A rule with a document id is matched by id only. The name is used only when the
                // id is null.
                if (enabled && (number.HasValue
                    ? number == row.SourceDocumentId : name == row.DocumentName)) allowed = true;
            }
        // The hash covers the all-documents flag, the start detail, the eligibility revision and
        // every document rule, disabled ones included. A change to any of these counts as a policy
        // change.
        var hash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        { all, start, revision, documents })));
        // A first policy row uses the configured start when the eligibility revision is 0, and
        // otherwise max(start, ceiling). A changed hash moves the start to max(start, ceiling), so
        // only later rows qualify. Example: start 100, ceiling 900, changed policy gives 900; row
        // 850 is then not eligible and row 901 is.
        await using (var cmd = Q(c, tx, """
            IF NOT EXISTS(SELECT 1 FROM dbo.DailyEntryCoveragePolicy WHERE ScopeKey=@Scope AND NotificationAccountId=@Account)
                INSERT dbo.DailyEntryCoveragePolicy(ScopeKey,NotificationAccountId,PolicyFingerprint,StartDetailId) VALUES(@Scope,@Account,@Hash,@Start);
            ELSE
                UPDATE dbo.DailyEntryCoveragePolicy SET StartDetailId=@Ceiling,PolicyFingerprint=@Hash
                WHERE ScopeKey=@Scope AND NotificationAccountId=@Account AND PolicyFingerprint<>@Hash;
            SELECT StartDetailId FROM dbo.DailyEntryCoveragePolicy WHERE ScopeKey=@Scope AND NotificationAccountId=@Account;
            """, ("Scope", DbType.String, scope.Key), ("Account", DbType.Int64, id),
            ("Hash", DbType.Binary, hash), ("Start", DbType.Int64, revision == 0
                ? start : Math.Max(start, ceiling)),
            ("Ceiling", DbType.Int64, Math.Max(start, ceiling))))
            start = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        // Compares against the stored StartDetailId read back above, not the configured start.
        return allowed && row.DetailId > start;
    }

    /// <summary>
    /// Wraps TemplateSql.Command with the injected dialect, binding each named, typed parameter to
    /// the command.
    /// </summary>
    private DbCommand Q(DbConnection c, DbTransaction tx, string sql,
        params (string Name, DbType Type, object? Value)[] p) =>
        TemplateSql.Command(c, tx, dialect, sql, p);
}
