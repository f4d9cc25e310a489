/*
 * Applies changes to notification accounts, their phones, operation settings and group links
 * through SQL commands built with the injected dialect, using the caller's 8-byte rowversion as an
 * optimistic-concurrency check in each update or delete WHERE clause and returning a Conflict
 * result when no row matches. Most mutations run inside a serializable transaction, and account
 * and operation changes first enter AccountWorkGuard. Enabling an account or operation follows a
 * fixed order: checks and activation captures on a separate connection, then the same review check
 * again inside the transaction, then the write, then a post-write review. A rejection after a
 * write returns without committing, so disposing the transaction undoes the write. Account deletes
 * and updates write an OperatorAuditEvent row in the same transaction, including rejected
 * attempts, and commit it.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.Phones;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Both activation sources are optional. Without dailyEntryActivation no DailyEntry start cutoff is
/// ever read. When operationActivation is supplied, the cutoff path is skipped in account and
/// operation updates and in operation creation, and UpdateAccountAsync instead compares captured
/// operation ids against the locked rows.
/// </summary>
public sealed class AccountManagementStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect,
 IDailyEntryActivationSource? dailyEntryActivation = null, IAccountOperationActivationSource? operationActivation = null) : IAccountManagementStore, IAccountDeletionStore
{
 private readonly ISqlConnectionFactory factory=factory;private readonly ISqlCommandDialect dialect=dialect;
 /// <summary>
 /// When null, PrepareActivationAsync returns null, so DailyEntryStartDetailId is written as NULL
 /// wherever it is reset.
 /// </summary>
 private readonly IDailyEntryActivationSource? dailyEntryActivation=dailyEntryActivation;
 /// <summary>
 /// Passed through to AccountOperationActivationStore. Its presence also decides which activation
 /// path the update and create methods take.
 /// </summary>
 private readonly IAccountOperationActivationSource? operationActivation=operationActivation;
 /// <summary>
 /// Soft-deletes an account. Input checks return Reject results, not exceptions. After the
 /// transaction starts, both success and a concurrency miss are audited and committed.
 /// </summary>
 public async Task<AccountMutationResult> DeleteAccountAsync(
 DeleteNotificationAccountCommand request,CancellationToken cancellationToken){
  if(request.NotificationAccountId<=0)return AccountMutationResult.Reject("INVALID_ACCOUNT");
  // A SQL Server rowversion is exactly 8 bytes, so a null or other-length array can never match
  // RowVer and is rejected up front.
  if(request.RowVersion is not {Length:8})return AccountMutationResult.Reject("INVALID_ROWVERSION");
  var actor=(request.OperatorName??string.Empty).Trim();
  // A null operator name becomes empty after trimming and is rejected. A trimmed name of 1 to 250
  // characters is accepted.
  if(actor.Length is 0 or>250)return AccountMutationResult.Reject("INVALID_OPERATOR");
  await using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
  await using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
  await AccountWorkGuard.EnterAsync(connection,transaction,dialect,cancellationToken,false).ConfigureAwait(false);
  // The row is matched only while it is still live and at the caller's version. A stale version or
  // an already deleted account outputs no row. Deleting also turns off IsEnabled and
  // AutoReplyEnabled.
  await using var command=TemplateSql.Command(connection,transaction,dialect,
   """
   UPDATE dbo.NotificationAccount WITH (UPDLOCK, HOLDLOCK)
   SET DeletedUtc = SYSUTCDATETIME(), DeletedBy = @Actor,
       IsEnabled = 0, AutoReplyEnabled = 0, UpdatedUtc = SYSUTCDATETIME()
   OUTPUT inserted.RowVer
   WHERE NotificationAccountId = @Id AND RowVer = @Version AND DeletedUtc IS NULL;
   """,
   ("Actor",DbType.String,actor),("Id",DbType.Int64,request.NotificationAccountId),
   ("Version",DbType.Binary,request.RowVersion));
  var version=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
  // ExecuteScalar yields the new RowVer bytes when a row was updated and null when nothing
  // matched, so the type test separates success from conflict.
  var succeeded=version is byte[];
  // On a miss, the audit row records the rejected event with reason CONCURRENCY_CONFLICT. On
  // success the reason is NULL.
  await InsertAccountAuditAsync(connection,transaction,request.NotificationAccountId,
   succeeded?"NotificationAccountDeleted":"NotificationAccountDeleteRejected",actor,
   succeeded?null:"CONCURRENCY_CONFLICT","HistoryRetained=True;SourceUnchanged=True",cancellationToken)
   .ConfigureAwait(false);
  // The commit also runs on conflict so the rejected-delete audit row is kept. The UPDATE itself
  // changed nothing in that case.
  transaction.Commit();
  return succeeded?new(true,false,(byte[])version,null,request.NotificationAccountId)
   :AccountMutationResult.Conflict();
 }
 /// <summary>
 /// Updates number, name and enabled flag. When enabling, it runs read-only checks and captures
 /// before opening the transaction, repeats the review check under the lock, and runs a review
 /// after the write. A late rejection returns without committing, so the update rolls back.
 /// </summary>
 public async Task<AccountMutationResult> UpdateAccountAsync(UpdateNotificationAccountCommand request,
 CancellationToken cancellationToken){
  if(request.NotificationAccountId<=0)return AccountMutationResult.Reject("INVALID_ACCOUNT");
  if(request.RowVersion is not {Length:8})return AccountMutationResult.Reject("INVALID_ROWVERSION");
  var actor=(request.OperatorName??string.Empty).Trim();
  if(string.IsNullOrWhiteSpace(actor)||actor.Length>250)return AccountMutationResult.Reject("INVALID_OPERATOR");
  // Number and name may end up null. Null is later written as DBNull, which clears the column
  // rather than keeping its old value.
  var number=AccountSourceIdentity.NormalizeNullable(request.AccountNumber);
  var name=AccountSourceIdentity.NormalizeNullable(request.AccountName);
  var identityError=number?.Length>100?"ACCOUNT_NUMBER_TOO_LONG":
   name?.Length>250?"ACCOUNT_NAME_TOO_LONG":null;
  if(identityError is null&&request.IsEnabled)
   identityError=await ReadActivationErrorAsync(request.NotificationAccountId,cancellationToken).ConfigureAwait(false);
  // Captures are only taken when enabling and every earlier check passed. Otherwise an empty array
  // is used, so the later SaveAsync receives nothing to store.
  var captures=identityError is null&&request.IsEnabled
   ? await new AccountOperationActivationStore(factory,dialect,operationActivation).PrepareAsync(
    request.NotificationAccountId,cancellationToken:cancellationToken).ConfigureAwait(false)
   : Array.Empty<AccountOperationActivationCapture>();
  // A DailyEntry cutoff is only prepared when enabling, when no operation activation source
  // exists, and when a daily-entry source does exist. In every other case the cutoff stays null.
  var preparedCutoff=identityError is null&&request.IsEnabled&&operationActivation is null&&
   dailyEntryActivation is not null?await PrepareActivationAsync(request.NotificationAccountId,null,cancellationToken).ConfigureAwait(false):null;
  await using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
  await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken).ConfigureAwait(false);
  await AccountWorkGuard.EnterAsync(connection,transaction,dialect,cancellationToken,true).ConfigureAwait(false);
  if(identityError is null&&request.IsEnabled)
   identityError=await AccountSourceReviewGuard.ReadActivationErrorAsync(
    connection,transaction,dialect,request.NotificationAccountId,cancellationToken).ConfigureAwait(false);
  // Validation and review rejections are audited and committed before any account change is made,
  // so the refusal is recorded.
  if(identityError is not null){
   await InsertAccountAuditAsync(connection,transaction,request.NotificationAccountId,
    "NotificationAccountUpdateRejected",actor,identityError,
    $"Enabled={request.IsEnabled}",cancellationToken).ConfigureAwait(false);
   await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
   return AccountMutationResult.Reject(identityError);}
  // Locks the live account row for the rest of the transaction and reads its current flag. The
  // result is null when the account is missing or deleted, and the later UPDATE then reports a
  // conflict.
  await using var current=TemplateSql.Command(connection,transaction,dialect,
   """
   SELECT IsEnabled FROM dbo.NotificationAccount WITH (UPDLOCK, HOLDLOCK)
   WHERE NotificationAccountId = @Id AND DeletedUtc IS NULL;
   """,
   ("Id",DbType.Int64,request.NotificationAccountId));
  var wasEnabled=await current.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
  // On a disabled-to-enabled switch with operation activation configured, the enabled operations
  // now locked must match the ids captured before the transaction exactly. For example, if {5,7}
  // was captured and 5, 7, 9 are read, then 9 is not in the set and the method throws. If only 5
  // is read, 7 is left over and it also throws. The throw leaves the transaction uncommitted.
  if(request.IsEnabled&&wasEnabled is not null&&!Convert.ToBoolean(wasEnabled)&&operationActivation is not null){
   await using var lockedOperations=TemplateSql.Command(connection,transaction,dialect,
    """
    SELECT AccountOperationSettingId FROM dbo.AccountOperationSetting WITH (UPDLOCK, HOLDLOCK)
    WHERE NotificationAccountId = @Account AND IsEnabled = 1 AND DeletedUtc IS NULL;
    """,
    ("Account",DbType.Int64,request.NotificationAccountId));
   await using var reader=await lockedOperations.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
   var expected=captures.Select(capture=>capture.OperationId!.Value).ToHashSet();
   while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
    if(!expected.Remove(reader.GetInt64(0)))throw new AccountWorkChangedException("ACCOUNT_ACTIVATION_CHANGED");
   if(expected.Count>0)throw new AccountWorkChangedException("ACCOUNT_ACTIVATION_CHANGED");}
  // This command is assembled by hand because the dialect marker and parameter positions must line
  // up. Positions run 0 to 4 in the same order as the AddParameter calls below.
  await using var command=connection.CreateCommand();
  command.Transaction=transaction;
  string numberMarker=dialect.Marker("AccountNumber",0),nameMarker=dialect.Marker("AccountName",1),
   enabledMarker=dialect.Marker("IsEnabled",2),idMarker=dialect.Marker("Id",3),versionMarker=dialect.Marker("RowVer",4);
  command.CommandText=$"""
   UPDATE dbo.NotificationAccount
   SET AccountNumber = {numberMarker}, AccountName = {nameMarker},
       IsEnabled = {enabledMarker}, UpdatedUtc = SYSUTCDATETIME()
   OUTPUT inserted.RowVer
   WHERE NotificationAccountId = {idMarker} AND RowVer = {versionMarker} AND DeletedUtc IS NULL;
   """;
  dialect.AddParameter(command,"AccountNumber",0,DbType.String,(object?)number??DBNull.Value);
  dialect.AddParameter(command,"AccountName",1,DbType.String,(object?)name??DBNull.Value);
  dialect.AddParameter(command,"IsEnabled",2,DbType.Boolean,request.IsEnabled);
  dialect.AddParameter(command,"Id",3,DbType.Int64,request.NotificationAccountId);
  dialect.AddParameter(command,"RowVer",4,DbType.Binary,request.RowVersion);
  var version=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
  // A version miss is audited and committed in the same way as a validation rejection, then
  // reported as Conflict.
  if(version is null or DBNull){
   await InsertAccountAuditAsync(connection,transaction,request.NotificationAccountId,
    "NotificationAccountUpdateRejected",actor,"CONCURRENCY_CONFLICT",
    $"Enabled={request.IsEnabled}",cancellationToken).ConfigureAwait(false);
   await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
   return AccountMutationResult.Conflict();}
  // The DailyEntry start is only rewritten when the enabled flag actually changes. When disabling,
  // preparedCutoff is null, so both DailyEntryStartDetailId and DailyEntryActivatedUtc are
  // cleared. The coverage checkpoint is saved only when a cutoff was written.
  if(wasEnabled is not null&&Convert.ToBoolean(wasEnabled)!=request.IsEnabled){
   await using var activation=TemplateSql.Command(connection,transaction,dialect,
    """
    UPDATE dbo.AccountOperationSetting
    SET DailyEntryStartDetailId = @Cutoff,
        DailyEntryActivatedUtc = CASE WHEN @Cutoff IS NOT NULL THEN SYSUTCDATETIME() END
    WHERE NotificationAccountId = @Id AND OperationCode = N'DailyEntry';
    """,
    ("Cutoff",DbType.Int64,(object?)preparedCutoff??DBNull.Value),("Id",DbType.Int64,request.NotificationAccountId));
   await activation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
   if(preparedCutoff.HasValue)await DailyEntryCoverageCheckpoint.SaveAsync(
    connection,transaction,dialect,request.NotificationAccountId,cancellationToken).ConfigureAwait(false);}
  // Captures are saved after the account row changes. This is an empty array unless the account is
  // being enabled.
  await AccountOperationActivationStore.SaveAsync(connection,transaction,dialect,captures,
   cancellationToken:cancellationToken).ConfigureAwait(false);
  if(request.IsEnabled){
   // This post-write review runs while the new state is visible inside the transaction. Returning
   // here skips the commit, so disposal rolls back the update, the activation changes and the
   // captures.
   identityError=await AccountOperationReviewGuard.ReadErrorAsync(connection,transaction,dialect,request.NotificationAccountId,null,cancellationToken).ConfigureAwait(false);
   if(identityError is not null)return AccountMutationResult.Reject(identityError);}
  // Metadata records only whether number and name are present, never their values.
  await InsertAccountAuditAsync(connection,transaction,request.NotificationAccountId,
   "NotificationAccountUpdated",actor,null,
   $"Enabled={request.IsEnabled};NumberPresent={number is not null};NamePresent={name is not null}",
   cancellationToken).ConfigureAwait(false);
  await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
  return new(true,false,(byte[])version,null,request.NotificationAccountId);
 }
 /// <summary>
 /// Adds a phone to an account. Invalid input throws ArgumentException. A duplicate phone is turned
 /// into a PHONE_ALREADY_EXISTS result by the unique-violation filter.
 /// </summary>
 public async Task<AccountMutationResult> CreatePhoneAsync(CreateAccountPhoneCommand x,CancellationToken ct){
  ValidatePhone(x.OriginalPhone,x.IsPrimary,x.IsEnabled);
  await using var connection=await factory.OpenAsync(ct).ConfigureAwait(false);
  await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
  // The default calling code is read inside the same transaction and passed to the normalizer,
  // which applies it to numbers given without a country code.
  string defaultCountryCallingCode=await ReadDefaultCountryCallingCodeAsync(connection,tx,ct).ConfigureAwait(false);
  var normalizedResult=PhoneNumberNormalizer.Normalize(x.OriginalPhone,defaultCountryCallingCode);
  // A failed or blank normalization throws and the transaction is rolled back on disposal. The
  // normalizer's own error text is used when it provides one.
  if(!normalizedResult.Success||string.IsNullOrWhiteSpace(normalizedResult.E164))throw new ArgumentException(normalizedResult.Error??"Phone could not be normalized.",nameof(x));
  string normalizedPhone=normalizedResult.E164;
  // Locks the owning account row first, so concurrent phone changes for the same account queue
  // behind this transaction. A missing account throws.
  await LockAccountAsync(connection,tx,x.NotificationAccountId,ct);
  // Clears IsPrimary on every existing phone of the account, so the inserted phone becomes the
  // only primary.
  if(x.IsPrimary)await ClearOtherPrimaryPhonesAsync(connection,tx,x.NotificationAccountId,null,ct);
  await using var cmd=connection.CreateCommand();cmd.Transaction=tx;
  // The trimmed original text and the E.164 form are stored side by side. Array order fixes both
  // the marker index and the parameter index.
  var values=new[]{("AccountId",DbType.Int64,(object)x.NotificationAccountId),("Original",DbType.String,(object)x.OriginalPhone.Trim()),("Normalized",DbType.String,(object)normalizedPhone),("Primary",DbType.Boolean,(object)x.IsPrimary),("Enabled",DbType.Boolean,(object)x.IsEnabled),("Selected",DbType.Boolean,(object)x.IsSelected)};
  var markers=values.Select((v,i)=>dialect.Marker(v.Item1,i)).ToArray();
  cmd.CommandText=$"""
   INSERT dbo.AccountPhone(NotificationAccountId,OriginalPhone,NormalizedPhone,IsPrimary,IsEnabled,IsSelected)
   OUTPUT inserted.AccountPhoneId, inserted.RowVer
   VALUES({markers[0]},{markers[1]},{markers[2]},{markers[3]},{markers[4]},{markers[5]});
   """;
  for(int i=0;i<values.Length;i++)dialect.AddParameter(cmd,values[i].Item1,i,values[i].Item2,values[i].Item3);
  try{
    await using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
    // An INSERT with OUTPUT should always return one row. An empty result is treated as an error
    // rather than a conflict.
    if(!await r.ReadAsync(ct).ConfigureAwait(false))throw new InvalidOperationException("Account phone insert returned no identity or rowversion.");
    long id=Convert.ToInt64(r[0]);byte[] rv=(byte[])r[1];
    // The reader is closed before committing because a transaction on the same connection cannot
    // commit while a data reader is still open.
    await r.DisposeAsync().ConfigureAwait(false);
    await tx.CommitAsync(ct).ConfigureAwait(false);
    return AccountMutationResult.Created(id,rv);
  }catch(DbException ex) when(IsUniqueViolation(ex)){
    await tx.RollbackAsync(ct).ConfigureAwait(false);
    return AccountMutationResult.Reject("PHONE_ALREADY_EXISTS");
  }
 }
 /// <summary>
 /// Changes a phone's flags. The primary-disabled combination is returned as a Reject result here,
 /// while a bad rowversion still throws.
 /// </summary>
 public async Task<AccountMutationResult> UpdatePhoneAsync(UpdateAccountPhoneCommand x,CancellationToken ct){
  if(x.IsPrimary && !x.IsEnabled)return AccountMutationResult.Reject("PRIMARY_PHONE_MUST_BE_ENABLED");
  ValidateRowVersion(x.RowVersion);
  await using var connection=await factory.OpenAsync(ct).ConfigureAwait(false);
  await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
  // Reads the owning account and locks the phone row at the caller's version. Null means the phone
  // is gone or stale, and the method returns Conflict without writing anything.
  long? accountId=await ResolvePhoneAccountAsync(connection,tx,x.AccountPhoneId,x.RowVersion,ct);
  if(accountId is null)return AccountMutationResult.Conflict();
  await LockAccountAsync(connection,tx,accountId.Value,ct);
  // Other primaries are cleared before this phone is updated. The phone itself is excluded, so it
  // keeps its state until the UPDATE below.
  if(x.IsPrimary)await ClearOtherPrimaryPhonesAsync(connection,tx,accountId.Value,x.AccountPhoneId,ct);
  await using var cmd=connection.CreateCommand();cmd.Transaction=tx;
  string primary=dialect.Marker("Primary",0),enabled=dialect.Marker("Enabled",1),selected=dialect.Marker("Selected",2),id=dialect.Marker("Id",3),rv=dialect.Marker("RowVer",4);
  cmd.CommandText=$"UPDATE dbo.AccountPhone SET IsPrimary={primary},IsEnabled={enabled},IsSelected={selected} OUTPUT inserted.RowVer WHERE AccountPhoneId={id} AND RowVer = {rv};";
  dialect.AddParameter(cmd,"Primary",0,DbType.Boolean,x.IsPrimary);
  dialect.AddParameter(cmd,"Enabled",1,DbType.Boolean,x.IsEnabled);
  dialect.AddParameter(cmd,"Selected",2,DbType.Boolean,x.IsSelected);
  dialect.AddParameter(cmd,"Id",3,DbType.Int64,x.AccountPhoneId);dialect.AddParameter(cmd,"RowVer",4,DbType.Binary,x.RowVersion);
  var result=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
  // Rolls back explicitly here so the cleared primaries are undone when the phone's own update
  // misses.
  if(result is null or DBNull){
    await tx.RollbackAsync(ct).ConfigureAwait(false);
    return AccountMutationResult.Conflict();}
  await tx.CommitAsync(ct).ConfigureAwait(false);
  return new(true,false,(byte[])result,null);
 }
 /// <summary>
 /// Hard-deletes a phone. The first probe locks the row at the caller's version and reads whether
 /// it is primary. A primary phone can only be removed when it is the account's last phone.
 /// </summary>
 public async Task<AccountMutationResult> DeletePhoneAsync(DeleteAccountPhoneCommand x,CancellationToken ct){
  ValidateRowVersion(x.RowVersion);
  await using var connection=await factory.OpenAsync(ct).ConfigureAwait(false);
  await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
  await using(var probe=connection.CreateCommand()){probe.Transaction=tx;
   string id0=dialect.Marker("Id",0),rv0=dialect.Marker("RowVer",1);
   probe.CommandText=$"SELECT NotificationAccountId,IsPrimary FROM dbo.AccountPhone WITH(UPDLOCK,HOLDLOCK) WHERE AccountPhoneId={id0} AND RowVer={rv0};";
   dialect.AddParameter(probe,"Id",0,DbType.Int64,x.AccountPhoneId);dialect.AddParameter(probe,"RowVer",1,DbType.Binary,x.RowVersion);
   long accountId;bool primary;
   await using(var r=await probe.ExecuteReaderAsync(ct).ConfigureAwait(false)){if(!await r.ReadAsync(ct).ConfigureAwait(false))return AccountMutationResult.Conflict();
    accountId=Convert.ToInt64(r[0]);primary=Convert.ToBoolean(r[1]);}
   // For example, if phones 10 (primary) and 11 belong to one account, deleting 10 counts 1 other
   // phone and is rejected. If 10 is the only phone, the count is 0 and the delete goes ahead.
   if(primary){
    await using var count=connection.CreateCommand();count.Transaction=tx;
    string account=dialect.Marker("AccountId",0);
    count.CommandText=$"SELECT COUNT(*) FROM dbo.AccountPhone WHERE NotificationAccountId={account} AND AccountPhoneId<>{x.AccountPhoneId};";
    dialect.AddParameter(count,"AccountId",0,DbType.Int64,accountId);
    if(Convert.ToInt32(await count.ExecuteScalarAsync(ct).ConfigureAwait(false))>0)return AccountMutationResult.Reject("PRIMARY_PHONE_MUST_BE_REASSIGNED");
   }
  }
  await using var cmd=connection.CreateCommand();cmd.Transaction=tx;
  string id=dialect.Marker("Id",0),rv=dialect.Marker("RowVer",1);
  // @@ROWCOUNT returns the number of rows deleted. Anything other than exactly one is reported as
  // Conflict, and the transaction is left uncommitted.
  cmd.CommandText=$"DELETE dbo.AccountPhone WHERE AccountPhoneId={id} AND RowVer={rv}; SELECT @@ROWCOUNT;";
  dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.AccountPhoneId);dialect.AddParameter(cmd,"RowVer",1,DbType.Binary,x.RowVersion);
  int affected=Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
  if(affected!=1)return AccountMutationResult.Conflict();
  await tx.CommitAsync(ct).ConfigureAwait(false);
  return new(true,false,null,null);
 }
 /// <summary>
 /// Inserts an operation setting. Validation throws. Activation checks run only when the new
 /// setting is enabled. A duplicate insert is reported as OPERATION_ALREADY_EXISTS.
 /// </summary>
 public async Task<AccountMutationResult> CreateOperationAsync(CreateAccountOperationCommand request,
 CancellationToken cancellationToken){
  ValidateOperation(request.OperationCode,request.PhoneSelectionMode,request.DestinationPolicy,request.ContentMode,request.RenderFormat);
  var identityError=request.IsEnabled
   ? await ReadActivationErrorAsync(request.NotificationAccountId,cancellationToken,request.OperationCode).ConfigureAwait(false)
   : null;
  if(identityError is not null)return AccountMutationResult.Reject(identityError);
  // The new operation's trimmed code is passed so the capture step can include an operation that
  // does not exist yet.
  var captures=identityError is null&&request.IsEnabled
   ? await new AccountOperationActivationStore(factory,dialect,operationActivation).PrepareAsync(
    request.NotificationAccountId,cancellationToken:cancellationToken,
    newOperationCode:request.OperationCode.Trim()).ConfigureAwait(false)
   : Array.Empty<AccountOperationActivationCapture>();
  // A cutoff is read for an enabled DailyEntry operation, with the code trimmed and compared
  // case-insensitively, only when no operation activation source exists and a daily-entry source
  // does. This path reads the latest detail id directly instead of going through
  // PrepareActivationAsync.
  long? cutoff=request.IsEnabled&&operationActivation is null
   &&request.OperationCode.Trim().Equals("DailyEntry",StringComparison.OrdinalIgnoreCase)&&
   dailyEntryActivation is not null?await ReadActivationAsync(cancellationToken).ConfigureAwait(false):null;
  await using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
  await using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
  await AccountWorkGuard.EnterAsync(connection,transaction,dialect,cancellationToken,true).ConfigureAwait(false);
  if(request.IsEnabled){
   identityError=await AccountSourceReviewGuard.ReadActivationErrorAsync(connection,
    transaction,dialect,request.NotificationAccountId,cancellationToken,request.OperationCode).ConfigureAwait(false);
   if(identityError is not null)return AccountMutationResult.Reject(identityError);}
  await using var command=connection.CreateCommand();
  command.Transaction=transaction;
  var values=new[]{("AccountId",DbType.Int64,(object)request.NotificationAccountId),
   ("Code",DbType.String,(object)request.OperationCode.Trim()),("Enabled",DbType.Boolean,(object)request.IsEnabled),
   ("Balance",DbType.Boolean,(object)request.ShowBalance),("PhoneMode",DbType.Byte,(object)request.PhoneSelectionMode),
   ("Destination",DbType.Byte,(object)request.DestinationPolicy),("Content",DbType.Byte,(object)request.ContentMode),
   ("Render",DbType.Byte,(object)(request.RenderFormat??1))};
  var markers=values.Select((value,index)=>dialect.Marker(value.Item1,index)).ToArray();
  // The new id is captured into a table variable and joined back to return both id and RowVer in
  // one result. AllDocumentsEnabled is always inserted as 1. The cutoff and its HasActivation flag
  // take marker positions 8 and 9, after the eight values.
  command.CommandText=$"""
   DECLARE @Created TABLE(Id bigint);
   INSERT dbo.AccountOperationSetting
       (NotificationAccountId, OperationCode, IsEnabled, ShowBalance, PhoneSelectionMode,
        AllDocumentsEnabled, CreatedUtc, UpdatedUtc, DestinationPolicy, ContentMode,
        RenderFormat, DailyEntryStartDetailId, DailyEntryActivatedUtc)
   OUTPUT inserted.AccountOperationSettingId INTO @Created
   VALUES ({markers[0]}, {markers[1]}, {markers[2]}, {markers[3]}, {markers[4]},
       1, SYSUTCDATETIME(), SYSUTCDATETIME(), {markers[5]}, {markers[6]},
       {markers[7]}, {dialect.Marker("ActivationCutoff",values.Length)}, CASE WHEN {dialect.Marker("HasActivation",values.Length+1)} = 1 THEN SYSUTCDATETIME() END);
   SELECT s.AccountOperationSettingId, s.RowVer
   FROM dbo.AccountOperationSetting s
   JOIN @Created x ON x.Id = s.AccountOperationSettingId;
   """;
  for(int index=0;index<values.Length;index++)
   dialect.AddParameter(command,values[index].Item1,index,values[index].Item2,values[index].Item3);
  dialect.AddParameter(command,"ActivationCutoff",values.Length,DbType.Int64,(object?)cutoff??DBNull.Value);
  dialect.AddParameter(command,"HasActivation",values.Length+1,DbType.Boolean,cutoff.HasValue);
  try{
   AccountMutationResult result;
   await using(var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)){
    await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
    result=AccountMutationResult.Created(Convert.ToInt64(reader[0]),(byte[])reader[1]);}
   // Captures are stored against the id just created. This is why SaveAsync receives
   // result.EntityId here and not in the update methods.
   await AccountOperationActivationStore.SaveAsync(connection,transaction,dialect,captures,
    cancellationToken,result.EntityId).ConfigureAwait(false);
   if (cutoff.HasValue)
   await DailyEntryCoverageCheckpoint.SaveAsync(connection,transaction,dialect,request.NotificationAccountId,cancellationToken).ConfigureAwait(false);
   // RowVer is read again after the follow-up saves, so the caller receives the version that is
   // current at commit.
   result=result with{NewRowVersion=await ReadOperationVersionAsync(
    connection,transaction,result.EntityId!.Value,cancellationToken).ConfigureAwait(false)};
   transaction.Commit();return result;
  }catch(DbException ex) when(IsUniqueViolation(ex))
  {return AccountMutationResult.Reject("OPERATION_ALREADY_EXISTS");}
 }
 /// <summary>
 /// Updates an operation's policy fields. The code itself cannot change, so it is read from the
 /// stored row and used for the activation checks.
 /// </summary>
 public async Task<AccountMutationResult> UpdateOperationAsync(UpdateAccountOperationCommand request,
 CancellationToken cancellationToken){
  // A placeholder code is passed with code validation turned off, so only the policy bytes and
  // render format are checked.
  ValidateOperation("existing",request.PhoneSelectionMode,request.DestinationPolicy,request.ContentMode,
   request.RenderFormat,false);
  // The owner lookup uses a separate connection without a transaction. A missing or deleted
  // setting returns Conflict before any other work is done.
  await using var ownerConnection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
  await using var ownerCommand=TemplateSql.Command(ownerConnection,null,dialect,
   "SELECT NotificationAccountId, OperationCode FROM dbo.AccountOperationSetting "+
   "WHERE AccountOperationSettingId = @Operation AND DeletedUtc IS NULL;",
   ("Operation",DbType.Int64,request.AccountOperationSettingId));
  long accountId;string operationCode;
  await using(var reader=await ownerCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)){
   if(!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
    return AccountMutationResult.Conflict();
   accountId=Convert.ToInt64(reader[0]);operationCode=reader.GetString(1);
  }
  if(request.IsEnabled){
   string? error=await ReadActivationErrorAsync(accountId,cancellationToken,operationCode)
    .ConfigureAwait(false);
   if(error is not null)return AccountMutationResult.Reject(error);
  }
  var captures=request.IsEnabled
   ? await new AccountOperationActivationStore(factory,dialect,operationActivation).PrepareAsync(
    accountId,request.AccountOperationSettingId,cancellationToken:cancellationToken).ConfigureAwait(false)
   : Array.Empty<AccountOperationActivationCapture>();
  // The cutoff is prepared by operation id alone. PrepareActivationAsync returns null when that
  // DailyEntry row is already fully active or when no daily-entry source exists.
  long? cutoff=request.IsEnabled&&operationActivation is null?await PrepareActivationAsync(
   null,request.AccountOperationSettingId,cancellationToken).ConfigureAwait(false):null;
  await using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
  await using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
  await AccountWorkGuard.EnterAsync(connection,transaction,dialect,cancellationToken,true).ConfigureAwait(false);
  if(request.IsEnabled){
   var error=await AccountSourceReviewGuard.ReadActivationErrorAsync(connection,transaction,
    dialect,accountId,cancellationToken,operationCode).ConfigureAwait(false);
   if(error is not null)return AccountMutationResult.Reject(error);}
  // The DailyEntry start is only reset when the enabled flag flips or no start is recorded yet.
  // For example, disabled to enabled with cutoff 500 sets start 500 and stamps the current time,
  // while an enabled row with start 300 that stays enabled keeps 300. Other operation codes keep
  // their existing values.
  await using var command=TemplateSql.Command(connection,transaction,dialect,
   """
   DECLARE @Changed TABLE(Id bigint);
   UPDATE dbo.AccountOperationSetting SET
     DailyEntryStartDetailId = CASE WHEN OperationCode = N'DailyEntry'
       AND (IsEnabled <> @Enabled OR DailyEntryStartDetailId IS NULL)
       THEN @Cutoff ELSE DailyEntryStartDetailId END,
     DailyEntryActivatedUtc = CASE WHEN OperationCode = N'DailyEntry'
       AND (IsEnabled <> @Enabled OR DailyEntryStartDetailId IS NULL)
       THEN CASE WHEN @Cutoff IS NOT NULL THEN SYSUTCDATETIME() END ELSE DailyEntryActivatedUtc END,
     IsEnabled = @Enabled, ShowBalance = @Balance, PhoneSelectionMode = @Phones,
     DestinationPolicy = @Destination, ContentMode = @Content,
     RenderFormat = @Render, UpdatedUtc = SYSUTCDATETIME()
   OUTPUT inserted.AccountOperationSettingId INTO @Changed
   WHERE AccountOperationSettingId = @Id AND RowVer = @Version AND DeletedUtc IS NULL;
   SELECT s.RowVer FROM dbo.AccountOperationSetting s
   JOIN @Changed x ON x.Id = s.AccountOperationSettingId;
   """,
   ("Enabled",DbType.Boolean,request.IsEnabled),("Cutoff",DbType.Int64,(object?)cutoff??DBNull.Value),
   ("Balance",DbType.Boolean,request.ShowBalance),("Phones",DbType.Byte,request.PhoneSelectionMode),
   ("Destination",DbType.Byte,request.DestinationPolicy),("Content",DbType.Byte,request.ContentMode),
   ("Render",DbType.Byte,request.RenderFormat ?? 1),("Id",DbType.Int64,request.AccountOperationSettingId),
   ("Version",DbType.Binary,request.RowVersion));
  var version=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
  // A version miss returns without committing, and disposal rolls the transaction back.
  if(version is null or DBNull)return AccountMutationResult.Conflict();
  if(request.IsEnabled){
   string? error=await AccountOperationReviewGuard.ReadErrorAsync(connection,transaction,
    dialect,accountId,operationCode,cancellationToken).ConfigureAwait(false);
   // A rejection from the post-write review skips the commit, so the update is rolled back.
   if(error is not null)return AccountMutationResult.Reject(error);}
  await AccountOperationActivationStore.SaveAsync(connection,transaction,dialect,captures,
   cancellationToken:cancellationToken).ConfigureAwait(false);
  if(cutoff.HasValue)await DailyEntryCoverageCheckpoint.SaveAsync(
   connection,transaction,dialect,accountId,cancellationToken).ConfigureAwait(false);
  var rowVersion=await ReadOperationVersionAsync(connection,transaction,
   request.AccountOperationSettingId,cancellationToken).ConfigureAwait(false);
  transaction.Commit();
  return new(true,false,rowVersion,null);
 }
 /// <summary>
 /// Expects the setting row to exist in the transaction. It is only called right after this store
 /// has inserted or updated that row.
 /// </summary>
 private async Task<byte[]> ReadOperationVersionAsync(System.Data.Common.DbConnection connection,
 System.Data.Common.DbTransaction transaction,long operationId,CancellationToken cancellationToken){
  await using var command=TemplateSql.Command(connection,transaction,dialect,
   "SELECT RowVer FROM dbo.AccountOperationSetting WHERE AccountOperationSettingId = @Operation;",
   ("Operation",DbType.Int64,operationId));
  return(byte[])(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
 }
 /// <summary>
 /// Counts DailyEntry settings on live accounts that are not fully active yet (account disabled,
 /// setting disabled, or no start id), filtered by account or by operation. A null id becomes
 /// DBNull and turns off that side of the OR. A count of zero means nothing would start, so no
 /// cutoff is read.
 /// </summary>
 private async Task<long?> PrepareActivationAsync(long? accountId,long? operationId,CancellationToken ct){
  if(dailyEntryActivation is null)return null;
  await using var connection=await factory.OpenAsync(ct).ConfigureAwait(false);
  await using var command=TemplateSql.Command(connection,null,dialect,
   """
   SELECT COUNT(*) FROM dbo.AccountOperationSetting s JOIN dbo.NotificationAccount a ON a.NotificationAccountId=s.NotificationAccountId
   WHERE a.DeletedUtc IS NULL AND s.OperationCode=N'DailyEntry' AND (a.IsEnabled=0 OR s.IsEnabled=0 OR s.DailyEntryStartDetailId IS NULL)
     AND ((@Account IS NOT NULL AND a.NotificationAccountId=@Account) OR (@Operation IS NOT NULL AND s.AccountOperationSettingId=@Operation));
   """,
   ("Account",DbType.Int64,(object?)accountId??DBNull.Value),("Operation",DbType.Int64,(object?)operationId??DBNull.Value));
  return Convert.ToInt32(await command.ExecuteScalarAsync(ct).ConfigureAwait(false))==0?null:
   await ReadActivationAsync(ct).ConfigureAwait(false);
 }
 /// <summary>
 /// Callers only reach this when dailyEntryActivation is set. A negative id counts as a failure.
 /// </summary>
 private async Task<long> ReadActivationAsync(CancellationToken ct){
  try{var detailId=await dailyEntryActivation!.ReadLatestDetailIdAsync(ct).ConfigureAwait(false);
   if(detailId<0)throw new InvalidOperationException();return detailId;
  }catch(OperationCanceledException){throw;}
  catch(Exception){throw new InvalidOperationException(
   "تعذر تحديد بداية قيود اليومية من قاعدة المصدر؛ لم يتم اعتماد التفعيل. تحقق من الاتصال ثم أعد المحاولة.");}
 }
 /// <summary>
 /// Inserts a group link in a single statement without an explicit transaction or work guard. A
 /// unique violation is reported as GROUP_ALREADY_LINKED.
 /// </summary>
 public async Task<AccountMutationResult> LinkGroupAsync(LinkAccountGroupCommand x,CancellationToken ct){
  await using var c=await factory.OpenAsync(ct).ConfigureAwait(false);
  await using var cmd=c.CreateCommand();
  string a=dialect.Marker("AccountId",0),g=dialect.Marker("GroupId",1),e=dialect.Marker("Enabled",2);
  cmd.CommandText=$"INSERT dbo.AccountGroupLink(NotificationAccountId,WhatsAppGroupId,IsEnabled,CreatedUtc) OUTPUT inserted.AccountGroupLinkId,inserted.RowVer VALUES({a},{g},{e},SYSUTCDATETIME());";
  dialect.AddParameter(cmd,"AccountId",0,DbType.Int64,x.NotificationAccountId);dialect.AddParameter(cmd,"GroupId",1,DbType.Int64,x.WhatsAppGroupId);dialect.AddParameter(cmd,"Enabled",2,DbType.Boolean,x.IsEnabled);
  try{await using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);await r.ReadAsync(ct).ConfigureAwait(false);return AccountMutationResult.Created(Convert.ToInt64(r[0]),(byte[])r[1]);}catch(DbException ex) when(IsUniqueViolation(ex)){return AccountMutationResult.Reject("GROUP_ALREADY_LINKED");}
 }
 /// <summary>
 /// Sets the enabled flag at the caller's version. The OUTPUT also returns the group id, which the
 /// enable-time dependency check needs. A rejection returns without committing, which undoes the
 /// flag change.
 /// </summary>
 public async Task<AccountMutationResult> UpdateGroupLinkAsync(UpdateAccountGroupLinkCommand request,
 CancellationToken cancellationToken){
  ValidateRowVersion(request.RowVersion);
  await using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
  await using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
  await AccountWorkGuard.EnterAsync(connection,transaction,dialect,cancellationToken,true).ConfigureAwait(false);
  await using var command=TemplateSql.Command(connection,transaction,dialect,
   """
   UPDATE dbo.AccountGroupLink SET IsEnabled = @Enabled
   OUTPUT inserted.RowVer, inserted.WhatsAppGroupId
   WHERE AccountGroupLinkId = @Link AND RowVer = @Version;
   """,
   ("Enabled",DbType.Boolean,request.IsEnabled),("Link",DbType.Int64,request.AccountGroupLinkId),
   ("Version",DbType.Binary,request.RowVersion));
  byte[] version;long groupId;
  await using(var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)){
   if(!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
    return AccountMutationResult.Conflict();version=(byte[])reader[0];groupId=Convert.ToInt64(reader[1]);
  }
  if(request.IsEnabled){
   string? error=await AccountDependencyActivationGuard.ReadGroupErrorAsync(
    connection,transaction,dialect,groupId,cancellationToken).ConfigureAwait(false);
   if(error is not null)return AccountMutationResult.Reject(error);
  }
  transaction.Commit();return new(true,false,version,null);
 }
 public async Task<AccountMutationResult> DeleteGroupLinkAsync(DeleteAccountGroupLinkCommand x,CancellationToken ct){
  ValidateRowVersion(x.RowVersion);
  await using var c=await factory.OpenAsync(ct).ConfigureAwait(false);
  await using var cmd=c.CreateCommand();
  string id=dialect.Marker("Id",0),rv=dialect.Marker("RowVer",1);
  cmd.CommandText=$"DELETE dbo.AccountGroupLink WHERE AccountGroupLinkId={id} AND RowVer = {rv}; SELECT @@ROWCOUNT;";
  dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.AccountGroupLinkId);dialect.AddParameter(cmd,"RowVer",1,DbType.Binary,x.RowVersion);
  return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))==1?new(true,false,null,null):AccountMutationResult.Conflict();
 }
 /// <summary>
 /// Builds a generic versioned UPDATE. Table, key and column names go into the SQL text as given,
 /// and only the values are parameters. With two columns, the values take positions 0 and 1, Id
 /// takes 2 and RowVer takes 3.
 /// </summary>
 private async Task<AccountMutationResult> ExecuteUpdateAsync(string table,string key,long id,(string column,DbType type,object value)[] values,byte[] rowVersion,CancellationToken ct){ValidateRowVersion(rowVersion);await using var c=await factory.OpenAsync(ct).ConfigureAwait(false);await using var cmd=c.CreateCommand();var sets=new List<string>();int idx=0;foreach(var v in values){sets.Add($"{v.column}={dialect.Marker(v.column,idx)}");dialect.AddParameter(cmd,v.column,idx++,v.type,v.value);}string m=dialect.Marker("Id",idx),r=dialect.Marker("RowVer",idx+1);dialect.AddParameter(cmd,"Id",idx++,DbType.Int64,id);dialect.AddParameter(cmd,"RowVer",idx,DbType.Binary,rowVersion);cmd.CommandText=$"UPDATE {table} SET {string.Join(",",sets)} OUTPUT inserted.RowVer WHERE {key}={m} AND RowVer = {r};";var result=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);return result is null or DBNull?AccountMutationResult.Conflict():new(true,false,(byte[])result,null);}
 /// <summary>
 /// Takes update and range locks on the account row for the caller's transaction. The query does
 /// not filter on DeletedUtc, so a soft-deleted account still passes. A missing account throws.
 /// </summary>
 private async Task LockAccountAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction? tx,long id,CancellationToken ct){await using var cmd=c.CreateCommand();cmd.Transaction=tx;string i=dialect.Marker("Id",0);cmd.CommandText="SELECT NotificationAccountId FROM dbo.NotificationAccount WITH(UPDLOCK,HOLDLOCK) WHERE NotificationAccountId="+i+";";dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);if(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)is null)throw new InvalidOperationException("Notification account does not exist.");}
 /// <summary>
 /// Returns null when no phone has both this id and this version. Otherwise it returns the owning
 /// account id with the phone row locked.
 /// </summary>
 private async Task<long?> ResolvePhoneAccountAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,long phoneId,byte[] rv,CancellationToken ct){
  await using var cmd=c.CreateCommand();cmd.Transaction=tx;
  string id=dialect.Marker("Id",0),row=dialect.Marker("RowVer",1);
  cmd.CommandText=$"SELECT NotificationAccountId FROM dbo.AccountPhone WITH(UPDLOCK,HOLDLOCK) WHERE AccountPhoneId={id} AND RowVer={row};";
  dialect.AddParameter(cmd,"Id",0,DbType.Int64,phoneId);dialect.AddParameter(cmd,"RowVer",1,DbType.Binary,rv);
  object? value=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);return value is null?null:Convert.ToInt64(value);
 }
 /// <summary>
 /// With except null, every phone of the account loses IsPrimary. Otherwise the excepted phone is
 /// left as it is.
 /// </summary>
 private async Task ClearOtherPrimaryPhonesAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,long accountId,long? except,CancellationToken ct){
  await using var cmd=c.CreateCommand();cmd.Transaction=tx;string a=dialect.Marker("AccountId",0);
  cmd.CommandText="UPDATE dbo.AccountPhone SET IsPrimary=0 WHERE NotificationAccountId="+a+(except is null?";":" AND AccountPhoneId<>"+dialect.Marker("Except",1)+";");
  dialect.AddParameter(cmd,"AccountId",0,DbType.Int64,accountId);if(except is not null)dialect.AddParameter(cmd,"Except",1,DbType.Int64,except.Value);
  await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
 }
 /// <summary>
 /// Writes an audit row in the caller's transaction. The entity id is stored as an
 /// invariant-culture string, and a null reason becomes DBNull.
 /// </summary>
 private async Task InsertAccountAuditAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction tx,
 long accountId,string eventType,string actor,string? reason,string metadata,CancellationToken ct){
  await using var cmd=c.CreateCommand();cmd.Transaction=tx;
  string ev=dialect.Marker("Event",0),id=dialect.Marker("EntityId",1),op=dialect.Marker("Operator",2),
   r=dialect.Marker("Reason",3),met=dialect.Marker("Metadata",4);
  cmd.CommandText=$"INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,Reason,SafeMetadata,CreatedUtc) VALUES({ev},N'NotificationAccount',{id},{op},{r},{met},SYSUTCDATETIME());";
  dialect.AddParameter(cmd,"Event",0,DbType.String,eventType);
  dialect.AddParameter(cmd,"EntityId",1,DbType.String,accountId.ToString(System.Globalization.CultureInfo.InvariantCulture));
  dialect.AddParameter(cmd,"Operator",2,DbType.String,actor);dialect.AddParameter(cmd,"Reason",3,DbType.String,
   reason is null?DBNull.Value:reason);dialect.AddParameter(cmd,"Metadata",4,DbType.String,metadata);
  await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
 }
 /// <summary>
 /// Uses the lowest-id CompanyProfile row. A missing row, or a NULL column value, falls back to the
 /// literal calling code.
 /// </summary>
 private static async Task<string> ReadDefaultCountryCallingCodeAsync(System.Data.Common.DbConnection connection,System.Data.Common.DbTransaction transaction,CancellationToken cancellationToken){await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="SELECT TOP(1) DefaultCountryCode FROM dbo.CompanyProfile ORDER BY CompanyProfileId;";object? value=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);return value is null or DBNull?"+967":Convert.ToString(value)??"+967";}
 /// <summary>
 /// Throws rather than returning a Reject result, so callers see these failures as exceptions.
 /// </summary>
 private static void ValidatePhone(string original,bool primary,bool enabled){if(string.IsNullOrWhiteSpace(original))throw new ArgumentException("Phone is required.");if(primary&&!enabled)throw new ArgumentException("Primary phone must be enabled.");}
 private static void ValidateOperation(string code,byte p,byte d,byte c,byte? r,bool validateCode=true){if(validateCode&&!AccountOperationCatalog.IsSupported(code))throw new ArgumentException("Unsupported operation code.");
  // Phone mode, destination and content are each limited to 0, 1 or 2.
  if(p>2||d>2||c>2)throw new ArgumentException("Operation policy value is out of range.");
  // A render format, when given, must be 1 or 2. Null is allowed here, and the create and update
  // methods write it as 1.
  if(r is not null and not (1 or 2))throw new ArgumentException("Render format must be PNG or PDF.");
  // Content modes 0 and 1 need an explicit render format. For example, content 1 with a null
  // render throws, while content 2 with a null render passes.
  if((c is 0 or 1) && r is not (1 or 2))throw new ArgumentException("PNG/PDF is required for file content.");}
 /// <summary>
 /// Null or any length other than 8 throws, matching the size of SQL Server rowversion values.
 /// </summary>
 private static void ValidateRowVersion(byte[]? rv){if(rv is not {Length:8})throw new ArgumentException("SQL rowversion must be exactly 8 bytes.");}
 /// <summary>
 /// Detection works on message text, case-insensitively: any message that contains these words or
 /// the SQL Server duplicate-key error numbers 2601 or 2627 counts as a duplicate.
 /// </summary>
 private static bool IsUniqueViolation(DbException ex)=>ex.Message.Contains("UNIQUE",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("duplicate",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("2601",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("2627",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Opens its own connection with no transaction. Callers treat the answer as a pre-check and
 /// repeat the guard inside their transaction.
 /// </summary>
 private async Task<string?> ReadActivationErrorAsync(long accountId,CancellationToken cancellationToken,
 string? activatingOperation=null){
  await using var connection=await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
  return await AccountSourceReviewGuard.ReadActivationErrorAsync(
   connection,null,dialect,accountId,cancellationToken,activatingOperation).ConfigureAwait(false);
 }
 /// <summary>
 /// Builds a dialect marker from the tuple's column name at the given position.
 /// </summary>
 private string MarkerFor((string column,DbType type,object value) value,int index)=>dialect.Marker(value.column,index);
}
