/*
 * Records progress through a paged scan of DailyEntry source rows in SQL Server and turns rows
 * that qualify into business events. LoadCycleAsync creates or reads one cursor row per scope,
 * holding a fast cursor, a review cursor and ceiling, and a revision. SavePageAsync takes that
 * cycle and rejects the page if the stored revision has moved on. For each row it compares a
 * fingerprint with the stored observation, asks ReadEligibilityAsync whether the account and
 * document settings cover the row, may create or reuse a BusinessEvent, and upserts the
 * observation. Each call runs in one serializable transaction, so a page is committed or discarded
 * as a whole.
 */
using System.Globalization;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
public sealed class DailyEntryObservationStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect) : IDailyEntryObservationStore {
  /// <summary>
  /// Parameter names shared by several queries; they are passed without the "@" prefix the SQL text
  /// uses.
  /// </summary>
  private const string Scope = "Scope"; private const string Detail = "Detail"; private const string After = "After"; private const string Hash = "Hash";
  private ISqlConnectionFactory factory = factory; private ISqlCommandDialect dialect = dialect;
  public async Task<DailyEntryObservationCycle> LoadCycleAsync(DailyEntryObservationScope scope, DateTime coverageStart, long ceiling, CancellationToken ct) {
    using var connection = await factory.OpenAsync(ct).ConfigureAwait(false);
    using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
    // A new scope starts with both the fast cursor and the review ceiling at the caller's ceiling,
    // the review cursor at 0 and the revision at 0; UPDLOCK and HOLDLOCK keep two concurrent first
    // loads from both inserting.
    using (var command = Q(connection, transaction, "IF NOT EXISTS(SELECT 1 FROM dbo.DailyEntryObservationScope WITH(UPDLOCK,HOLDLOCK) WHERE ScopeKey=@Scope)\r\n    INSERT dbo.DailyEntryObservationScope(ScopeKey,CoverageStart,InitialCeiling,FastCursor,ReviewCursor,ReviewCeiling,Revision)\r\n    VALUES(@Scope,@Start,@Ceiling,@Ceiling,0,@Ceiling,0);",(Scope,System.Data.DbType.String,scope.Key),("Start",System.Data.DbType.DateTime,coverageStart),("Ceiling",System.Data.DbType.Int64,ceiling))) await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    DailyEntryObservationCycle result;
    using (var command = Q(connection, transaction, "SELECT CoverageStart,InitialCeiling,FastCursor,ReviewCursor,ReviewCeiling,Revision FROM dbo.DailyEntryObservationScope WHERE ScopeKey=@Scope;", (Scope,System.Data.DbType.String,scope.Key)))
    using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false)) {
      // The result of ReadAsync is not checked because the insert above ensures the row exists
      // inside this transaction.
      await reader.ReadAsync(ct).ConfigureAwait(false);
      result = new DailyEntryObservationCycle(scope, reader.GetDateTime(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3), reader.GetInt64(4), reader.GetInt64(5));
    }
    transaction.Commit();
    return result;
  }
  public async Task<bool> SavePageAsync(DailyEntryObservationCycle cycle, IReadOnlyList<DailyEntryCandidate> rows, bool fast, bool completed, long ceiling, CancellationToken ct) {
    using var connection = await factory.OpenAsync(ct).ConfigureAwait(false);
    using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
    // Optimistic concurrency check: the scope row stays locked until commit, and a revision that
    // differs from the loaded cycle returns false before anything is written.
    using (var command = Q(connection, transaction, "SELECT Revision FROM dbo.DailyEntryObservationScope WITH(UPDLOCK,HOLDLOCK) WHERE ScopeKey=@Scope;", (Scope,System.Data.DbType.String,cycle.Scope.Key))) if (Convert.ToInt64(await command.ExecuteScalarAsync(ct).ConfigureAwait(false))!=cycle.Revision) return false;
    // Rows must continue past the cursor of the pass being run; a fast page and a review page
    // advance different cursors.
    long after = fast ? cycle.FastCursor : cycle.ReviewCursor;
    foreach (var row in rows) {
      // Each row must belong to the cycle's source, rise strictly above the previous one and not
      // pass the ceiling. For example, with the cursor at 10, the ids 11, 12, 12 throw on the
      // third row, and the uncommitted transaction discards the writes for 11 and 12.
      if (row.SourceIdentity!=cycle.Scope.SourceIdentity || row.SourceVariant!=cycle.Scope.Variant || row.SchemaFlavor!=cycle.Scope.SchemaFlavor || row.DetailId<=after || row.DetailId>ceiling) throw new InvalidOperationException("Invalid DailyEntry observation page.");
      after=row.DetailId;
      var fingerprint = DailyEntryObservationFingerprint.Create(row)!;
      byte[]? previous=null; bool posted=false, wasEligible=false; long? eventId=null; string? review=null;
      // Loads what was stored for this detail on an earlier pass; a row not seen before leaves
      // previous null, posted and wasEligible false, and no event or review.
      using (var command = Q(connection, transaction, "SELECT Fingerprint,IsPosted,WasEligible,BusinessEventId,ReviewReason FROM dbo.DailyEntryObservation WHERE ScopeKey=@Scope AND DetailId=@Detail;",(Scope,System.Data.DbType.String,cycle.Scope.Key),(Detail,System.Data.DbType.Int64,row.DetailId)))
      using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false)) if (await reader.ReadAsync(ct).ConfigureAwait(false)) { previous=(byte[])reader[0]; posted=reader.GetBoolean(1); wasEligible=reader.GetBoolean(2); eventId=reader.IsDBNull(3)?null:reader.GetInt64(3); review=reader.IsDBNull(4)?null:reader.GetString(4); }
      // Coverage is judged against the higher of the fast cursor and this page's ceiling. For
      // example, a fast cursor of 800 and a ceiling of 500 pass 800.
      var coverage = await ReadEligibilityAsync(connection, transaction, cycle.Scope, row, Math.Max(cycle.FastCursor,ceiling), ct).ConfigureAwait(false);
      // A changed fingerprint, or a row that was posted and no longer is, marks the observation
      // for review and appends an audit row with both fingerprints. A review reason already stored
      // is otherwise carried forward.
      bool eligible = coverage.Eligible; if ((previous is not null && !previous.AsSpan().SequenceEqual(fingerprint))||(posted&&!row.IsPosted)) { review="DailyEntrySourceChanged"; using var command=Q(connection, transaction,"INSERT dbo.DailyEntrySourceChange(ScopeKey,DetailId,PreviousFingerprint,CurrentFingerprint,Reason,ObservedUtc)\r\nVALUES(@Scope,@Detail,@Previous,@Current,@Reason,SYSUTCDATETIME());",(Scope,System.Data.DbType.String,cycle.Scope.Key),(Detail,System.Data.DbType.Int64,row.DetailId),("Previous",System.Data.DbType.Binary,previous),("Current",System.Data.DbType.Binary,fingerprint),("Reason",System.Data.DbType.String,review)); await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
      // A trusted activation only lifts a stored historical review; every other stored reason
      // stays.
      if (coverage.TrustedActivation && review=="DailyEntryHistoricalReview") review=null;
      // A posted row seen for the first time at or below the initial ceiling predates the
      // observation start, so it is held for review unless the account's activation is trusted.
      if (previous is null && row.IsPosted && row.DetailId <= cycle.InitialCeiling && !coverage.TrustedActivation) review="DailyEntryHistoricalReview";
      // Creates an event only once per observation and only for an eligible, posted, nonzero row.
      // With an initial ceiling of 1000, a new row with id 1200 qualifies and a new row with id
      // 900 does not. An existing row qualifies when it was stored unposted but eligible and is
      // now posted.
      if (review is null && eventId is null && eligible && row.IsPosted && row.Amount!=0m && (coverage.TrustedActivation || (previous is null ? row.DetailId>cycle.InitialCeiling : previous is not null && !posted && wasEligible))) {
        var prepared=DailyEntryEventFactory.Create(row);
        string? existingPayload=null;
        // The event key comes from the prepared event. The lock keeps a concurrent page from
        // inserting the same key between this check and the insert below.
        using (var command=Q(connection, transaction,"SELECT e.BusinessEventId,s.PayloadText FROM dbo.BusinessEvent e WITH(UPDLOCK,HOLDLOCK)\r\nJOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId=e.BusinessDocumentSnapshotId\r\nWHERE e.BusinessEventKey=@Key;",("Key",System.Data.DbType.Binary,prepared.BusinessEventKey)))
        using(var reader=await command.ExecuteReaderAsync(ct).ConfigureAwait(false)) if(await reader.ReadAsync(ct).ConfigureAwait(false)) { eventId=reader.GetInt64(0); existingPayload=reader.GetString(1); }
        if(existingPayload is not null) {
          using var document=JsonDocument.Parse(existingPayload);
          var existing=JsonSerializer.Deserialize<DailyEntryCandidate>(document.RootElement.GetProperty("DailyEntry").GetRawText());
          // An existing event with the same key is reused only if the DailyEntry stored in its
          // snapshot fingerprints the same as this row; otherwise the row goes to review and gets
          // no event id.
          if(existing is null || !DailyEntryObservationFingerprint.Create(existing)!.SequenceEqual(fingerprint)) { review="DailyEntryLegacyIdentityReview"; eventId=null; }
        }
        else using (var command=Q(connection, transaction,"INSERT dbo.BusinessDocumentSnapshot(SnapshotVersion,PayloadText,PayloadHash,CreatedUtc) VALUES(@Version,@Payload,@Hash,SYSUTCDATETIME());\r\nDECLARE @Snapshot bigint;SET @Snapshot=SCOPE_IDENTITY();\r\nINSERT dbo.BusinessEvent(EventType,SourceCode,SourcePrimaryId,BusinessEventKey,BusinessDocumentSnapshotId,State,CreatedUtc)\r\nVALUES(N'DailyEntry',@Code,@Primary,@Key,@Snapshot,1,SYSUTCDATETIME());\r\nSELECT CAST(SCOPE_IDENTITY() AS bigint);",("Version",System.Data.DbType.Int32,prepared.SnapshotVersion),("Payload",System.Data.DbType.String,prepared.SnapshotPayload),("Hash",System.Data.DbType.Binary,prepared.SnapshotHash),("Code",System.Data.DbType.String,prepared.SourceCode),("Primary",System.Data.DbType.String,prepared.SourcePrimaryId),("Key",System.Data.DbType.Binary,prepared.BusinessEventKey))) eventId=Convert.ToInt64(await command.ExecuteScalarAsync(ct).ConfigureAwait(false));
      }
      // Upsert of the observation, storing the current fingerprint, posted flag, eligibility,
      // event id and review reason, so the next pass compares against this state.
      using (var command=Q(connection, transaction,"IF EXISTS(SELECT 1 FROM dbo.DailyEntryObservation WHERE ScopeKey=@Scope AND DetailId=@Detail)\r\n    UPDATE dbo.DailyEntryObservation SET EntryId=@Entry,Fingerprint=@Fingerprint,IsPosted=@Posted,\r\n        WasEligible=@Eligible,BusinessEventId=@Event,ReviewReason=@Reason,LastObservedUtc=SYSUTCDATETIME()\r\n    WHERE ScopeKey=@Scope AND DetailId=@Detail;\r\nELSE\r\n    INSERT dbo.DailyEntryObservation(ScopeKey,DetailId,EntryId,Fingerprint,IsPosted,WasEligible,BusinessEventId,ReviewReason,LastObservedUtc)\r\n    VALUES(@Scope,@Detail,@Entry,@Fingerprint,@Posted,@Eligible,@Event,@Reason,SYSUTCDATETIME());",(Scope,System.Data.DbType.String,cycle.Scope.Key),(Detail,System.Data.DbType.Int64,row.DetailId),("Entry",System.Data.DbType.Int64,row.EntryId),("Fingerprint",System.Data.DbType.Binary,fingerprint),("Posted",System.Data.DbType.Boolean,row.IsPosted),("Eligible",System.Data.DbType.Boolean,eligible),("Event",System.Data.DbType.Int64,eventId),("Reason",System.Data.DbType.String,review))) await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
    // Every saved page bumps the revision, even an empty one. A completed fast pass moves the fast
    // cursor to the ceiling: with ceiling 2000 and a last row of 1800 it stores 2000. A completed
    // review pass resets the review cursor to 0, raises the review ceiling to the higher of itself
    // and the fast cursor, and stamps LastCompletedUtc. An incomplete pass stores the last row's
    // id.
    using(var command=Q(connection, transaction, fast ? "UPDATE dbo.DailyEntryObservationScope SET FastCursor=@After,Revision=Revision+1 WHERE ScopeKey=@Scope;" : "UPDATE dbo.DailyEntryObservationScope SET ReviewCursor=@After,ReviewCeiling=@Ceiling,\r\n    LastCompletedUtc=CASE WHEN @Complete=1 THEN SYSUTCDATETIME() ELSE LastCompletedUtc END,Revision=Revision+1 WHERE ScopeKey=@Scope;",(Scope,System.Data.DbType.String,cycle.Scope.Key),(After,System.Data.DbType.Int64,completed?(fast?ceiling:0L):after),("Ceiling",System.Data.DbType.Int64,completed ? Math.Max(cycle.ReviewCeiling,cycle.FastCursor) : cycle.ReviewCeiling),("Complete",System.Data.DbType.Boolean,completed))) await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    transaction.Commit(); return true;
  }
  private async Task<(bool Eligible,bool TrustedActivation)> ReadEligibilityAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, DailyEntryObservationScope scope, DailyEntryCandidate row, long ceiling, CancellationToken cancellationToken) {
    var matches=new List<(long Id,long Start, long Revision, bool All)>();
    // Candidate accounts are matched on the row's account id in invariant-culture text; enabled
    // DailyEntry settings with a start detail id are the only ones returned.
    using (var command=Q(connection, transaction,"SELECT a.NotificationAccountId,s.DailyEntryStartDetailId,s.AllDocumentsEnabled,a.SourceIdentity,a.SourceSchema,a.SourceAccountKey,a.AccountName,a.AccountNumber,s.DailyEntryEligibilityRevision\r\nFROM dbo.NotificationAccount a JOIN dbo.AccountOperationSetting s ON s.NotificationAccountId=a.NotificationAccountId\r\nWHERE a.ExchangeAccountId=@Account AND a.IsEnabled=1 AND s.OperationCode=N'DailyEntry' AND s.IsEnabled=1 AND s.DailyEntryStartDetailId IS NOT NULL\r\n    AND a.DeletedUtc IS NULL AND s.DeletedUtc IS NULL;",("Account",System.Data.DbType.String,row.AccountId.ToString(CultureInfo.InvariantCulture))))
    using (var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
    while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) if(reader.GetString(3) is var identity && reader.GetString(4) is "dbo.tblAccounts" && reader.GetString(5) is var number && number==row.AccountId.ToString(CultureInfo.InvariantCulture) && identity==scope.SourceIdentity) matches.Add((reader.GetInt64(0),reader.GetInt64(1),reader.GetInt64(8),reader.GetBoolean(2)));
    // No match, or more than one, leaves the row ineligible and untrusted.
    if(matches.Count!=1) return (false,false); var id=matches[0].Id; var start=matches[0].Start; var revision=matches[0].Revision; var all=matches[0].All;
    var documents=new List<string>(); bool allowed=all;
    using(var document=Q(connection, transaction,"SELECT SourceDocumentId,SourceDocumentName,IsEnabled FROM dbo.AccountDocumentSetting WHERE NotificationAccountId=@Account AND OperationCode=N'DailyEntry' ORDER BY AccountDocumentSettingId;",("Account",System.Data.DbType.Int64,id)))
    using(var documentReader=await document.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) while(await documentReader.ReadAsync(cancellationToken).ConfigureAwait(false)){ long? documentId=documentReader.IsDBNull(0)?null:documentReader.GetInt64(0); var documentName=documentReader.IsDBNull(1)?"":documentReader.GetString(1); var documentEnabled=documentReader.GetBoolean(2); documents.Add($"{documentId}:{documentName}:{documentEnabled}"); if(documentEnabled && (documentId.HasValue ? documentId==row.SourceDocumentId : documentName==row.DocumentName)) allowed=true; }
    // The signature changes whenever the all-documents flag, start, eligibility revision or any
    // document setting changes.
    byte[] signature=DailyEntryCoverageCheckpoint.Fingerprint(all,start,revision,documents);
    bool trustedActivation;
    // Activation is trusted only when a row under the identity's ":activation" scope holds this
    // exact fingerprint and start.
    using(var activation=Q(connection,transaction,"SELECT COUNT(*) FROM dbo.DailyEntryCoveragePolicy\r\nWHERE ScopeKey = @Scope AND NotificationAccountId = @Account\r\n    AND PolicyFingerprint = @Hash AND StartDetailId = @Start;",("Scope",System.Data.DbType.String,scope.SourceIdentity+":activation"),("Account",System.Data.DbType.Int64,id),("Hash",System.Data.DbType.Binary,signature),("Start",System.Data.DbType.Int64,start)))
      trustedActivation=Convert.ToInt32(await activation.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))==1;
    // Untrusted settings that have already been revised cover only rows above the ceiling. For
    // example, start 100 and ceiling 500 give a coverage start of 500, which keeps a settings
    // change from reaching back over rows already scanned.
    long coverageStart=trustedActivation || revision==0 ? start : Math.Max(start,ceiling);
    // The first sight of an account stores the computed start. A changed fingerprint replaces the
    // start, and an unchanged one keeps the stored start. The trailing SELECT returns whichever
    // start is now in force.
    using (var command=Q(connection, transaction,"IF NOT EXISTS(SELECT 1 FROM dbo.DailyEntryCoveragePolicy WHERE ScopeKey=@Scope AND NotificationAccountId=@Account)\r\n    INSERT dbo.DailyEntryCoveragePolicy(ScopeKey,NotificationAccountId,PolicyFingerprint,StartDetailId) VALUES(@Scope,@Account,@Hash,@Start);\r\nELSE\r\n    UPDATE dbo.DailyEntryCoveragePolicy SET StartDetailId=@ChangedStart,PolicyFingerprint=@Hash\r\n    WHERE ScopeKey=@Scope AND NotificationAccountId=@Account AND PolicyFingerprint<>@Hash;\r\nSELECT StartDetailId FROM dbo.DailyEntryCoveragePolicy WHERE ScopeKey=@Scope AND NotificationAccountId=@Account;",(Scope,System.Data.DbType.String,scope.Key),("Account",System.Data.DbType.Int64,id),(Hash,System.Data.DbType.Binary,signature),("Start",System.Data.DbType.Int64,coverageStart),("ChangedStart",System.Data.DbType.Int64,trustedActivation?start:Math.Max(start,ceiling))))
      start=Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    // Eligibility needs an allowed document and a detail id strictly above the stored start.
    bool eligible = allowed && row.DetailId>start;
    return (eligible,trustedActivation && eligible);
  }
  /// <summary>
  /// Builds every command of this class through TemplateSql.Command with the shared dialect,
  /// binding name, type and value tuples onto the given connection and transaction.
  /// </summary>
  private System.Data.Common.DbCommand Q(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx,string sql,params(string N,System.Data.DbType T,object? V)[] p)=>TemplateSql.Command(c,tx,dialect,sql,p);
}
