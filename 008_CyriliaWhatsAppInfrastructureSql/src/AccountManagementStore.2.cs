/*
 * Stores admin changes to notification accounts, their phones, operation settings and group links
 * in SQL Server, and reports each outcome as an AccountMutationResult: a rejection code, a
 * concurrency conflict or a success. Each public method opens its own connection from the factory
 * and builds parameterized commands through the dialect. Updates and deletes are guarded by an
 * 8-byte row version, so a caller holding a stale copy gets a conflict instead of overwriting
 * newer data. Account and phone changes run in serializable transactions with update locks on the
 * rows they check. Enabling daily-entry delivery reads a starting detail id from the activation
 * source before any transaction opens, and stores it as the cutoff.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility.Templates;
using Cyrilia.WhatsApp.Domain.Phones;
using TemplateSql = Cyrilia.WhatsApp.Compatibility.Templates.SqlServerTemplateStore;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Implements both the management and deletion ports over one set of dependencies. Inputs that are
/// wrong for the domain become Reject results in the account methods, while the phone, operation
/// and row-version helpers throw ArgumentException instead.
/// </summary>
public sealed class AccountManagementStore : IAccountManagementStore,IAccountDeletionStore
{
    /// <summary>
    /// The connection factory supplies a fresh connection per call. The dialect turns a parameter
    /// name and position into the placeholder text and creates the matching parameter, so each
    /// Marker call is paired with an AddParameter call that uses the same name and index.
    /// </summary>
    private ISqlConnectionFactory _connectionFactory;private ISqlCommandDialect _dialect;
    /// <summary>
    /// May hold null even though it is declared non-nullable. PrepareActivationAsync and
    /// CreateOperationAsync test it for null before ReadActivationAsync uses it.
    /// </summary>
    private IDailyEntryActivationSource _dailyEntryActivation;
    /// <summary>
    /// The activation source is optional. When it is omitted, every cutoff computed in this class
    /// stays null, so enabling daily entry stores no start detail id.
    /// </summary>
    public AccountManagementStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect,IDailyEntryActivationSource? dailyEntryActivation=null){_connectionFactory=factory;_dialect=dialect;_dailyEntryActivation=dailyEntryActivation!;}
    /// <summary>
    /// Performs a soft delete: the row is kept, stamped with a deletion time and operator, and both
    /// its flags are switched off. The audit event is written in the same transaction whether the
    /// update matched or not, so a rejected delete is recorded too.
    /// </summary>
    public async Task<AccountMutationResult> DeleteAccountAsync(DeleteNotificationAccountCommand x,CancellationToken ct){
        if(x.NotificationAccountId<=0)return AccountMutationResult.Reject("INVALID_ACCOUNT");
        // SQL Server rowversion values are exactly 8 bytes. Any other length cannot match a row,
        // so it is rejected before a connection is opened.
        var version=x.RowVersion;if(version is null||version.Length!=8)return AccountMutationResult.Reject("INVALID_ROWVERSION");
        // Trimming comes first, so an operator name made only of spaces has length 0 and is
        // rejected like an empty one.
        var actor=(x.OperatorName??string.Empty).Trim();if(actor.Length>250||actor.Length==0)return AccountMutationResult.Reject("INVALID_OPERATOR");
        await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        // The WHERE clause requires the caller's row version and an account that is not already
        // deleted. A second delete, or a delete based on an older read, matches no row, and OUTPUT
        // returns nothing.
        await using var cmd=TemplateSql.Command(c,tx,_dialect,"""
UPDATE dbo.NotificationAccount WITH(UPDLOCK,HOLDLOCK)
SET DeletedUtc=SYSUTCDATETIME(),DeletedBy=@Actor,IsEnabled=0,AutoReplyEnabled=0,UpdatedUtc=SYSUTCDATETIME()
OUTPUT inserted.RowVer
WHERE NotificationAccountId=@Id AND RowVer=@Version AND DeletedUtc IS NULL;
""",("Actor",DbType.String,actor),("Id",DbType.Int64,x.NotificationAccountId),("Version",DbType.Binary,x.RowVersion!));
        object? version2=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalarAsync returns null when OUTPUT produced no row, so getting a byte array
        // back is the only sign that the update succeeded.
        bool succeeded=version2 is byte[];
        await InsertAccountAuditAsync(c,tx,x.NotificationAccountId,succeeded?"NotificationAccountDeleted":"NotificationAccountDeleteRejected",actor,succeeded?null:"CONCURRENCY_CONFLICT","HistoryRetained=True;SourceUnchanged=True",ct).ConfigureAwait(false);
        // The commit also runs on a conflict, so that the rejection audit row is kept.
        tx.Commit();
        // On success the result carries the new row version and the account id, and the caller
        // needs that version for any later change.
        return succeeded?new((bool)true,(bool)false,(byte[]?)version2,(string?)null,(long?)x.NotificationAccountId):AccountMutationResult.Conflict();
    }
    /// <summary>
    /// Validates the input, reads an activation cutoff outside the transaction when the account is
    /// being enabled, then locks the row and updates it under the row-version check. When the
    /// enabled flag actually flips, it resets the DailyEntry cutoff, and it audits every outcome it
    /// reaches after the transaction opens.
    /// </summary>
    public async Task<AccountMutationResult> UpdateAccountAsync(UpdateNotificationAccountCommand x,CancellationToken ct){
        if(x.NotificationAccountId<=0)return AccountMutationResult.Reject("INVALID_ACCOUNT");
        if(x.RowVersion is null||x.RowVersion.Length!=8)return AccountMutationResult.Reject("INVALID_ROWVERSION");
        var actor=(x.OperatorName??string.Empty).Trim();if(string.IsNullOrWhiteSpace(actor)||actor.Length>250)return AccountMutationResult.Reject("INVALID_OPERATOR");
        // Normalization happens before the length checks, so the limits of 100 and 250 apply to
        // the normalized text. A null result is stored as SQL NULL.
        var number=AccountSourceIdentity.NormalizeNullable(x.AccountNumber);var name=AccountSourceIdentity.NormalizeNullable(x.AccountName);
        // The number is checked first. If both values are too long, only ACCOUNT_NUMBER_TOO_LONG
        // is reported.
        var validation=number?.Length>100?"ACCOUNT_NUMBER_TOO_LONG":name?.Length>250?"ACCOUNT_NAME_TOO_LONG":null;
        // External and local authority must both be outside the account transaction.
        long? activationCutoff=validation is null&&x.IsEnabled?await PrepareActivationAsync(x.NotificationAccountId,null,ct).ConfigureAwait(false):null;
        // This transaction opens after any cutoff has been read, so the call to the external
        // source does not hold locks on the account.
        await using var c=await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);await using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        // A failed validation is still audited and committed before the Reject result is returned,
        // so the attempt is logged even though nothing else changes.
        if(validation is not null){await InsertAccountAuditAsync(c,tx,x.NotificationAccountId,"NotificationAccountUpdateRejected",actor,validation,$"Enabled={x.IsEnabled}",ct).ConfigureAwait(false);await tx.CommitAsync(ct).ConfigureAwait(false);return AccountMutationResult.Reject(validation);}
        // Reads the current flag under UPDLOCK/HOLDLOCK so that no other writer can change it
        // before the update below. The result is null when the account is missing or already
        // deleted.
        await using var previous=TemplateSql.Command(c,tx,_dialect,"SELECT IsEnabled FROM dbo.NotificationAccount WITH(UPDLOCK,HOLDLOCK) WHERE NotificationAccountId=@Id AND DeletedUtc IS NULL;",("Id",DbType.Int64,x.NotificationAccountId));object? previouslyEnabled=await previous.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // The five markers use positions 0 to 4, and the AddParameter calls below must use the
        // same names and order.
        await using var cmd=c.CreateCommand();cmd.Transaction=tx;var p=_dialect.Marker("AccountNumber",0);var n=_dialect.Marker("AccountName",1);var e=_dialect.Marker("IsEnabled",2);var i=_dialect.Marker("Id",3);var r=_dialect.Marker("RowVer",4);
        cmd.CommandText=$"UPDATE dbo.NotificationAccount SET AccountNumber={p},AccountName={n},IsEnabled={e},UpdatedUtc=SYSUTCDATETIME() OUTPUT inserted.RowVer WHERE NotificationAccountId={i} AND RowVer={r} AND DeletedUtc IS NULL;";
        _dialect.AddParameter(cmd,"AccountNumber",0,DbType.String,(object?)number??DBNull.Value);_dialect.AddParameter(cmd,"AccountName",1,DbType.String,(object?)name??DBNull.Value);_dialect.AddParameter(cmd,"IsEnabled",2,DbType.Boolean,x.IsEnabled);_dialect.AddParameter(cmd,"Id",3,DbType.Int64,x.NotificationAccountId);_dialect.AddParameter(cmd,"RowVer",4,DbType.Binary,x.RowVersion);
        object? raw=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // No returned row version means the id, the version or the deleted state did not match.
        // The conflict is audited and committed, and nothing else changes.
        if(raw is null or DBNull){await InsertAccountAuditAsync(c,tx,x.NotificationAccountId,"NotificationAccountUpdateRejected",actor,"CONCURRENCY_CONFLICT",$"Enabled={x.IsEnabled}",ct).ConfigureAwait(false);await tx.CommitAsync(ct).ConfigureAwait(false);return AccountMutationResult.Conflict();}
        // The cutoff is reset only when the enabled state really changes. Example: the stored
        // value is false and the request says true, so the DailyEntry row gets the cutoff read
        // earlier. Going from true to false writes NULL to both columns, because no cutoff was
        // read when disabling.
        if(previouslyEnabled is not null&&Convert.ToBoolean(previouslyEnabled)!=x.IsEnabled)
        {
            // Both columns are set together: the time is set only when a cutoff exists, and
            // otherwise both become NULL. If the account has no DailyEntry setting row, the update
            // affects nothing.
            await using var reset=TemplateSql.Command(c,tx,_dialect,"UPDATE dbo.AccountOperationSetting SET DailyEntryStartDetailId=@Cutoff,DailyEntryActivatedUtc=@Activated\r\nWHERE NotificationAccountId=@Id AND OperationCode=N'DailyEntry';",("Cutoff",DbType.Int64,(object?)activationCutoff??DBNull.Value),("Activated",DbType.DateTime,activationCutoff is null?DBNull.Value:DateTime.UtcNow),("Id",DbType.Int64,x.NotificationAccountId));
            await reset.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // The audit metadata records only whether the number and name are present, not their
        // values.
        await InsertAccountAuditAsync(c,tx,x.NotificationAccountId,"NotificationAccountUpdated",actor,null,$"Enabled={x.IsEnabled};NumberPresent={number is not null};NamePresent={name is not null}",ct).ConfigureAwait(false);await tx.CommitAsync(ct).ConfigureAwait(false);
        return new((bool)true,(bool)false,(byte[]?)raw,(string?)null,(long?)x.NotificationAccountId);
    }
    /// <summary>
    /// Validation failures and phones that cannot be normalized throw ArgumentException instead of
    /// returning a Reject. A duplicate phone is the only case that returns a Reject code.
    /// </summary>
    public async Task<AccountMutationResult> CreatePhoneAsync(CreateAccountPhoneCommand x,CancellationToken ct){
        ValidatePhone(x.OriginalPhone,x.IsPrimary,x.IsEnabled);
        await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        // The default country code is read inside the same transaction and passed to the
        // normalizer, so numbers written without a country prefix are completed with the company's
        // default.
        var countryCode=await ReadDefaultCountryCallingCodeAsync(c,tx,ct).ConfigureAwait(false);
        var normalized=PhoneNumberNormalizer.Normalize(x.OriginalPhone,countryCode);
        // Throwing here leaves the transaction uncommitted, and disposal ends it without any
        // insert.
        if(!normalized.Success||string.IsNullOrWhiteSpace(normalized.E164))throw new ArgumentException(normalized.Error??"Phone could not be normalized.",nameof(x));
        string normalizedPhone=normalized.E164!;
        // Locking the account row makes concurrent phone changes for the same account run one at a
        // time, so at most one of them can set a primary phone at a time. It throws when no
        // account row with that id exists.
        await this.LockAccountAsync(c,tx,x.NotificationAccountId,ct);
        // A new primary phone demotes every existing phone of the account first. No except id is
        // needed, because the new row does not exist yet.
        if(x.IsPrimary)await this.ClearOtherPrimaryPhonesAsync(c,tx,x.NotificationAccountId,null,ct);
        await using var cmd=c.CreateCommand();cmd.Transaction=tx;
        // The original phone is stored trimmed next to its E.164 form. The tuple order sets the
        // marker positions 0 to 5 used by the INSERT and by the AddParameter loop.
        var p=new[]{("AccountId",DbType.Int64,(object)x.NotificationAccountId),("Original",DbType.String,(object)x.OriginalPhone.Trim()),("Normalized",DbType.String,(object)normalizedPhone),("Primary",DbType.Boolean,(object)x.IsPrimary),("Enabled",DbType.Boolean,(object)x.IsEnabled),("Selected",DbType.Boolean,(object)x.IsSelected)};
        var m=p.Select((v,i)=>_dialect.Marker(v.Item1,i)).ToArray();
        cmd.CommandText=$"INSERT dbo.AccountPhone(NotificationAccountId,OriginalPhone,NormalizedPhone,IsPrimary,IsEnabled,IsSelected)\r\nOUTPUT inserted.AccountPhoneId, inserted.RowVer\r\nVALUES({m[0]},{m[1]},{m[2]},{m[3]},{m[4]},{m[5]});";
        for(int i=0;i<p.Length;i++)_dialect.AddParameter(cmd,p[i].Item1,i,p[i].Item2,p[i].Item3);
        try{
            await using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // A successful insert always yields one OUTPUT row. An empty reader is treated as an
            // invalid state instead of a conflict.
            if(!await r.ReadAsync(ct).ConfigureAwait(false))throw new InvalidOperationException("Account phone insert returned no identity or rowversion.");
            long id=Convert.ToInt64(r[0]);byte[] rv=(byte[])r[1];
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return AccountMutationResult.Created(id,rv);
        }catch(DbException ex) when(IsUniqueViolation(ex)){await tx.RollbackAsync(ct).ConfigureAwait(false);return AccountMutationResult.Reject("PHONE_ALREADY_EXISTS");}
    }
    /// <summary>
    /// Unlike CreatePhoneAsync, the primary-must-be-enabled rule returns a Reject here, while a bad
    /// row version still throws.
    /// </summary>
    public async Task<AccountMutationResult> UpdatePhoneAsync(UpdateAccountPhoneCommand x,CancellationToken ct){
        if(x.IsPrimary&&!x.IsEnabled)return AccountMutationResult.Reject("PRIMARY_PHONE_MUST_BE_ENABLED");
        ValidateRowVersion(x.RowVersion);
        await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        // Finds the owning account by phone id and row version together, under lock. A stale
        // version or a missing phone gives null, which is reported as a conflict before anything
        // is written.
        var account=await this.ResolvePhoneAccountAsync(c,tx,x.AccountPhoneId,x.RowVersion,ct);
        if(!account.HasValue)return AccountMutationResult.Conflict();
        // The account row is locked after the phone row, in the same order CreatePhoneAsync uses
        // after its normalization step.
        await this.LockAccountAsync(c,tx,account.Value,ct);
        // The phone being updated is excluded, so it keeps its row and only the account's other
        // phones lose the primary flag.
        if(x.IsPrimary)await this.ClearOtherPrimaryPhonesAsync(c,tx,account.Value,x.AccountPhoneId,ct);
        await using var cmd=c.CreateCommand();
        cmd.Transaction=tx;var p=_dialect.Marker("Primary",0);var e=_dialect.Marker("Enabled",1);var s=_dialect.Marker("Selected",2);var i=_dialect.Marker("Id",3);var r=_dialect.Marker("RowVer",4);
        cmd.CommandText=$"UPDATE dbo.AccountPhone SET IsPrimary={p},IsEnabled={e},IsSelected={s} OUTPUT inserted.RowVer WHERE AccountPhoneId={i} AND RowVer = {r};";
        _dialect.AddParameter(cmd,"Primary",0,DbType.Boolean,x.IsPrimary);_dialect.AddParameter(cmd,"Enabled",1,DbType.Boolean,x.IsEnabled);_dialect.AddParameter(cmd,"Selected",2,DbType.Boolean,x.IsSelected);_dialect.AddParameter(cmd,"Id",3,DbType.Int64,x.AccountPhoneId);_dialect.AddParameter(cmd,"RowVer",4,DbType.Binary,x.RowVersion);
        var result=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // Rolling back also undoes the primary clearing above when the final update matches no
        // row.
        if(result is null or DBNull){await tx.RollbackAsync(ct).ConfigureAwait(false);return AccountMutationResult.Conflict();}
        await tx.CommitAsync(ct).ConfigureAwait(false);return new(true,false,(byte[]?)result,null,null);
    }
    /// <summary>
    /// Deletes one phone under the row-version check, but refuses to delete a primary phone while
    /// the account still has other phones.
    /// </summary>
    public async Task<AccountMutationResult> DeletePhoneAsync(DeleteAccountPhoneCommand x,CancellationToken ct){
        ValidateRowVersion(x.RowVersion);
        await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var tx=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct).ConfigureAwait(false);
        await using var probe=c.CreateCommand();probe.Transaction=tx;var i=_dialect.Marker("Id",0);var r=_dialect.Marker("RowVer",1);
        // Reads the owner and the primary flag under lock, using both id and row version. A
        // missing or stale phone ends here with a conflict.
        probe.CommandText=$"SELECT NotificationAccountId,IsPrimary FROM dbo.AccountPhone WITH(UPDLOCK,HOLDLOCK) WHERE AccountPhoneId={i} AND RowVer={r};";
        _dialect.AddParameter(probe,"Id",0,DbType.Int64,x.AccountPhoneId);_dialect.AddParameter(probe,"RowVer",1,DbType.Binary,x.RowVersion);
        long accountId;bool primary;
        await using(var reader=await probe.ExecuteReaderAsync(ct).ConfigureAwait(false)){
            if(!await reader.ReadAsync(ct).ConfigureAwait(false))return AccountMutationResult.Conflict();
            accountId=Convert.ToInt64(reader[0]);primary=Convert.ToBoolean(reader[1]);
        }
        // Example: an account has phone A, which is primary, and phone B. Deleting A counts 1
        // other phone and is rejected until B is made primary. Deleting A when it is the only
        // phone counts 0, so it is allowed.
        if(primary){await using var count=c.CreateCommand();count.Transaction=tx;var a=_dialect.Marker("AccountId",0);var ph=_dialect.Marker("PhoneId",1);count.CommandText=$"SELECT COUNT(*) FROM dbo.AccountPhone WHERE NotificationAccountId={a} AND AccountPhoneId<>{ph};";_dialect.AddParameter(count,"AccountId",0,DbType.Int64,accountId);_dialect.AddParameter(count,"PhoneId",1,DbType.Int64,x.AccountPhoneId);if(Convert.ToInt32(await count.ExecuteScalarAsync(ct).ConfigureAwait(false))>0)return AccountMutationResult.Reject("PRIMARY_PHONE_MUST_BE_REASSIGNED");}
        await using var cmd=c.CreateCommand();cmd.Transaction=tx;i=_dialect.Marker("Id",0);r=_dialect.Marker("RowVer",1);
        // The count from @@ROWCOUNT is returned as a scalar, so a row that vanished or changed
        // version since the probe shows up as a value other than 1.
        cmd.CommandText=$"DELETE dbo.AccountPhone WHERE AccountPhoneId={i} AND RowVer={r}; SELECT @@ROWCOUNT;";
        _dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.AccountPhoneId);_dialect.AddParameter(cmd,"RowVer",1,DbType.Binary,x.RowVersion);
        int rows=Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        // Returning here without a commit leaves the delete uncommitted, and disposal ends the
        // transaction.
        if(rows!=1)return AccountMutationResult.Conflict();
        await tx.CommitAsync(ct).ConfigureAwait(false);return new(true,false,null,null,null);
    }
    /// <summary>
    /// Inserts an operation setting with AllDocumentsEnabled fixed to 1. A DailyEntry setting
    /// created as enabled gets its start detail id from the activation source, and a disabled one
    /// gets NULL for both activation columns.
    /// </summary>
    public async Task<AccountMutationResult> CreateOperationAsync(CreateAccountOperationCommand x,CancellationToken ct){
        ValidateOperation(x.OperationCode,x.PhoneSelectionMode,x.DestinationPolicy,x.ContentMode,x.RenderFormat);
        // The code is compared trimmed and case-insensitively, so " dailyentry " qualifies. The
        // cutoff is read before the connection opens.
        long? activationCutoff=x.IsEnabled&&x.OperationCode.Trim().Equals("DailyEntry",StringComparison.OrdinalIgnoreCase)&&_dailyEntryActivation is not null?await ReadActivationAsync(ct).ConfigureAwait(false):null;
        await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);await using var cmd=c.CreateCommand();
        // A null RenderFormat is stored as 1. Validation has already checked the original value,
        // so content modes 0 and 1 cannot reach this point with a null render format.
        var p=new[]{("AccountId",DbType.Int64,(object)x.NotificationAccountId),("Code",DbType.String,(object)x.OperationCode.Trim()),("Enabled",DbType.Boolean,(object)x.IsEnabled),("Balance",DbType.Boolean,(object)x.ShowBalance),("PhoneMode",DbType.Byte,(object)x.PhoneSelectionMode),("Destination",DbType.Byte,(object)x.DestinationPolicy),("Content",DbType.Byte,(object)x.ContentMode),("Render",DbType.Byte,(object)(x.RenderFormat??(byte)1))};
        var m=p.Select((v,i)=>_dialect.Marker(v.Item1,i)).ToArray();
        // The two activation markers continue the numbering after the eight tuple parameters, at
        // positions 8 and 9.
        string cutoffMarker=_dialect.Marker("ActivationCutoff",p.Length),activatedMarker=_dialect.Marker("ActivatedUtc",p.Length+1);
        // The new id is captured in a table variable and the row is then read back by joining on
        // it, so the returned RowVer is the value stored after the insert.
        cmd.CommandText=$"""
DECLARE @Created TABLE(Id bigint);
INSERT dbo.AccountOperationSetting(NotificationAccountId,OperationCode,IsEnabled,ShowBalance,PhoneSelectionMode,AllDocumentsEnabled,CreatedUtc,UpdatedUtc,DestinationPolicy,ContentMode,RenderFormat,DailyEntryStartDetailId,DailyEntryActivatedUtc)
OUTPUT inserted.AccountOperationSettingId INTO @Created VALUES({m[0]},{m[1]},{m[2]},{m[3]},{m[4]},1,SYSUTCDATETIME(),SYSUTCDATETIME(),{m[5]},{m[6]},{m[7]},{cutoffMarker},{activatedMarker});
SELECT s.AccountOperationSettingId,s.RowVer FROM dbo.AccountOperationSetting s JOIN @Created x ON x.Id=s.AccountOperationSettingId;
""";
        for(int i=0;i<p.Length;i++)_dialect.AddParameter(cmd,p[i].Item1,i,p[i].Item2,p[i].Item3);
        _dialect.AddParameter(cmd,"ActivationCutoff",p.Length,DbType.Int64,(object?)activationCutoff??DBNull.Value);_dialect.AddParameter(cmd,"ActivatedUtc",p.Length+1,DbType.DateTime,activationCutoff is null?DBNull.Value:DateTime.UtcNow);
        try{
            await using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);await r.ReadAsync(ct).ConfigureAwait(false);
            return AccountMutationResult.Created(Convert.ToInt64(r[0]),(byte[])r[1]);
        }catch(DbException ex) when(IsUniqueViolation(ex)){
            return AccountMutationResult.Reject("OPERATION_ALREADY_EXISTS");
        }
    }
    /// <summary>
    /// Any code passes validation here because the code check is skipped, but the policy and render
    /// rules still apply. The stored OperationCode is never changed.
    /// </summary>
    public async Task<AccountMutationResult> UpdateOperationAsync(UpdateAccountOperationCommand x,CancellationToken ct){
        ValidateOperation("existing",x.PhoneSelectionMode,x.DestinationPolicy,x.ContentMode,x.RenderFormat,validateCode:false);
        // A cutoff is read only when the setting is being enabled, and PrepareActivationAsync
        // returns null unless the setting is currently inactive or has no cutoff yet.
        long? cutoff=x.IsEnabled?await PrepareActivationAsync(null,x.AccountOperationSettingId,ct).ConfigureAwait(false):null;
        await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        // The CASE expressions touch the activation columns only on DailyEntry rows, and only when
        // the enabled flag flips or no cutoff exists. Example: an enabled row with cutoff 500 that
        // stays enabled keeps 500. Disabling it writes @Cutoff, which is NULL, to both columns.
        await using var cmd=TemplateSql.Command(c,tx,_dialect,"""
DECLARE @Changed TABLE(Id bigint);
UPDATE dbo.AccountOperationSetting SET
  DailyEntryStartDetailId=CASE WHEN OperationCode=N'DailyEntry' AND (IsEnabled<>@Enabled OR DailyEntryStartDetailId IS NULL) THEN @Cutoff ELSE DailyEntryStartDetailId END,
  DailyEntryActivatedUtc=CASE WHEN OperationCode=N'DailyEntry' AND (IsEnabled<>@Enabled OR DailyEntryStartDetailId IS NULL) THEN @Activated ELSE DailyEntryActivatedUtc END,
  IsEnabled=@Enabled,ShowBalance=@Balance,PhoneSelectionMode=@Phones,DestinationPolicy=@Destination,
  ContentMode=@Content,RenderFormat=@Render,UpdatedUtc=SYSUTCDATETIME()
OUTPUT inserted.AccountOperationSettingId INTO @Changed WHERE AccountOperationSettingId=@Id AND RowVer=@Version;
SELECT s.RowVer FROM dbo.AccountOperationSetting s JOIN @Changed x ON x.Id=s.AccountOperationSettingId;
""",("Enabled",DbType.Boolean,x.IsEnabled),("Cutoff",DbType.Int64,(object?)cutoff??DBNull.Value),("Activated",DbType.DateTime,cutoff is null?DBNull.Value:DateTime.UtcNow),("Balance",DbType.Boolean,x.ShowBalance),("Phones",DbType.Byte,x.PhoneSelectionMode),("Destination",DbType.Byte,x.DestinationPolicy),("Content",DbType.Byte,x.ContentMode),("Render",DbType.Byte,x.RenderFormat??(byte)1),("Id",DbType.Int64,x.AccountOperationSettingId),("Version",DbType.Binary,x.RowVersion));
        // The commit also runs when no row matched. A null or DBNull scalar means the id or
        // version did not match and becomes a conflict.
        object? result=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);tx.Commit();
        return result is null||result is DBNull?AccountMutationResult.Conflict():new((bool)true,(bool)false,(byte[]?)result,(string?)null,(long?)null);
    }
    /// <summary>
    /// Decides whether enabling needs a fresh cutoff. It counts DailyEntry settings on non-deleted
    /// accounts that are inactive (account off, setting off, or no cutoff yet), matched by account
    /// id or by setting id, whichever is supplied. A count of 0 returns null; otherwise the latest
    /// detail id is read.
    /// </summary>
    private async Task<long?> PrepareActivationAsync(long? accountId,long? operationId,CancellationToken ct){
        if(_dailyEntryActivation is null)return null;
        // Uses a separate connection with no transaction, so the check runs before the caller's
        // locked transaction opens.
        await using var connection=await _connectionFactory.OpenAsync(ct).ConfigureAwait(false);await using var command=TemplateSql.Command(connection,null,_dialect,"SELECT COUNT(*) FROM dbo.AccountOperationSetting s JOIN dbo.NotificationAccount a ON a.NotificationAccountId=s.NotificationAccountId\r\nWHERE a.DeletedUtc IS NULL AND s.OperationCode=N'DailyEntry' AND (a.IsEnabled=0 OR s.IsEnabled=0 OR s.DailyEntryStartDetailId IS NULL)\r\n  AND ((@Account IS NOT NULL AND a.NotificationAccountId=@Account) OR (@Operation IS NOT NULL AND s.AccountOperationSettingId=@Operation));",
            ("Account",DbType.Int64,(object?)accountId??DBNull.Value),("Operation",DbType.Int64,(object?)operationId??DBNull.Value));
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct).ConfigureAwait(false))==0?null:await ReadActivationAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Reads the latest detail id from the activation source, and treats a negative id as a
    /// failure.
    /// </summary>
    private async Task<long> ReadActivationAsync(CancellationToken ct){
        // Cancellation is rethrown unchanged. Any other failure, including a negative id, becomes
        // an InvalidOperationException with a fixed message, so the enable request fails instead
        // of storing no cutoff.
        try{long id=await _dailyEntryActivation.ReadLatestDetailIdAsync(ct).ConfigureAwait(false);if(id<0)throw new InvalidOperationException();return id;}
        catch(OperationCanceledException){throw;}catch(Exception){throw new InvalidOperationException("تعذر تحديد بداية قيود اليومية من قاعدة المصدر؛ لم يتم اعتماد التفعيل. تحقق من الاتصال ثم أعد المحاولة.");}
    }
    /// <summary>
    /// Links a group with a single INSERT and no transaction. Markers use positions 0 to 2, and a
    /// unique-constraint failure is reported as GROUP_ALREADY_LINKED.
    /// </summary>
    public async Task<AccountMutationResult> LinkGroupAsync(LinkAccountGroupCommand x,CancellationToken ct){
        await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);await using var cmd=c.CreateCommand();
        var i=_dialect.Marker("AccountId",0);var grp=_dialect.Marker("GroupId",1);var e=_dialect.Marker("Enabled",2);
        cmd.CommandText=$"INSERT dbo.AccountGroupLink(NotificationAccountId,WhatsAppGroupId,IsEnabled,CreatedUtc) OUTPUT inserted.AccountGroupLinkId,inserted.RowVer VALUES({i},{grp},{e},SYSUTCDATETIME());";
        _dialect.AddParameter(cmd,"AccountId",0,DbType.Int64,x.NotificationAccountId);_dialect.AddParameter(cmd,"GroupId",1,DbType.Int64,x.WhatsAppGroupId);_dialect.AddParameter(cmd,"Enabled",2,DbType.Boolean,x.IsEnabled);
        try{await using var r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);await r.ReadAsync(ct).ConfigureAwait(false);return AccountMutationResult.Created(Convert.ToInt64(r[0]),(byte[])r[1]);}
        catch(DbException ex) when(IsUniqueViolation(ex)){return AccountMutationResult.Reject("GROUP_ALREADY_LINKED");}
    }
    /// <summary>
    /// Only IsEnabled can change on a link. The shared helper supplies the row-version check and
    /// the conflict handling.
    /// </summary>
    public Task<AccountMutationResult> UpdateGroupLinkAsync(UpdateAccountGroupLinkCommand x,CancellationToken ct)=>this.ExecuteUpdateAsync("dbo.AccountGroupLink","AccountGroupLinkId",x.AccountGroupLinkId,new[]{("IsEnabled",DbType.Boolean,(object)x.IsEnabled)},x.RowVersion,ct);
    /// <summary>
    /// Removes the link only when both id and row version match. Exactly one affected row counts as
    /// success, and any other count is a conflict.
    /// </summary>
    public async Task<AccountMutationResult> DeleteGroupLinkAsync(DeleteAccountGroupLinkCommand x,CancellationToken ct){ValidateRowVersion(x.RowVersion);await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);await using var cmd=c.CreateCommand();var id=_dialect.Marker("Id",0);var rv=_dialect.Marker("RowVer",1);cmd.CommandText=$"DELETE dbo.AccountGroupLink WHERE AccountGroupLinkId={id} AND RowVer = {rv}; SELECT @@ROWCOUNT;";_dialect.AddParameter(cmd,"Id",0,DbType.Int64,x.AccountGroupLinkId);_dialect.AddParameter(cmd,"RowVer",1,DbType.Binary,x.RowVersion);return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))==1?new(true,false,null,null,null):AccountMutationResult.Conflict();}
    /// <summary>
    /// Builds a single-row update from column tuples. Values take positions 0..n-1, followed by Id
    /// and RowVer. Example: one IsEnabled column gives positions 0, 1 and 2. The table and key
    /// names are placed into the SQL text as given, and only the values are parameters.
    /// </summary>
    private async Task<AccountMutationResult> ExecuteUpdateAsync(string table,string key,long id,(string Col,DbType Type,object Val)[] values,byte[] rowVersion,CancellationToken ct){
        ValidateRowVersion(rowVersion);
        await using var c=await this._connectionFactory.OpenAsync(ct).ConfigureAwait(false);await using var cmd=c.CreateCommand();
        var sets=new List<string>();
        int pi=0;foreach(var v in values){sets.Add(v.Col+"="+_dialect.Marker(v.Col,pi));_dialect.AddParameter(cmd,v.Col,pi++,v.Type,v.Val);}
        var idm=_dialect.Marker("Id",pi);_dialect.AddParameter(cmd,"Id",pi++,DbType.Int64,id);
        var rvm=_dialect.Marker("RowVer",pi);_dialect.AddParameter(cmd,"RowVer",pi,DbType.Binary,rowVersion);
        cmd.CommandText=$"UPDATE {table} SET {string.Join(",",sets)} OUTPUT inserted.RowVer WHERE {key}={idm} AND RowVer = {rvm};";
        var r=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return r is null or DBNull?AccountMutationResult.Conflict():new(true,false,(byte[])r,null,null);
    }
    /// <summary>
    /// Matches by id alone, without checking DeletedUtc. It throws when no row exists, which ends
    /// the caller's transaction without a commit.
    /// </summary>
    private async Task LockAccountAsync(DbConnection c,DbTransaction tx,long id,CancellationToken ct){
        await using var cmd=c.CreateCommand();cmd.Transaction=tx;var m=_dialect.Marker("Id",0);
        cmd.CommandText="SELECT NotificationAccountId FROM dbo.NotificationAccount WITH(UPDLOCK,HOLDLOCK) WHERE NotificationAccountId="+m+";";
        _dialect.AddParameter(cmd,"Id",0,DbType.Int64,id);
        var locked=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        if(locked is null)throw new InvalidOperationException("Notification account does not exist.");
    }
    /// <summary>
    /// Returns null when no phone has that id and row version, and otherwise returns the owning
    /// account id while keeping the phone row locked.
    /// </summary>
    private async Task<long?> ResolvePhoneAccountAsync(DbConnection c,DbTransaction tx,long phoneId,byte[] rv,CancellationToken ct){
        await using var cmd=c.CreateCommand();cmd.Transaction=tx;var p=_dialect.Marker("Id",0);var r=_dialect.Marker("RowVer",1);
        cmd.CommandText=$"SELECT NotificationAccountId FROM dbo.AccountPhone WITH(UPDLOCK,HOLDLOCK) WHERE AccountPhoneId={p} AND RowVer={r};";
        _dialect.AddParameter(cmd,"Id",0,DbType.Int64,phoneId);_dialect.AddParameter(cmd,"RowVer",1,DbType.Binary,rv);
        object? value=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return value is null?null:Convert.ToInt64(value);
    }
    /// <summary>
    /// Demotes every phone of the account, optionally sparing one id. The Except parameter is added
    /// only when it also appears in the SQL text.
    /// </summary>
    private async Task ClearOtherPrimaryPhonesAsync(DbConnection c,DbTransaction tx,long accountId,long? except,CancellationToken ct){
        await using var cmd=c.CreateCommand();cmd.Transaction=tx;var a=_dialect.Marker("AccountId",0);
        cmd.CommandText="UPDATE dbo.AccountPhone SET IsPrimary=0 WHERE NotificationAccountId="+a+(except is null?";":" AND AccountPhoneId<>"+_dialect.Marker("Except",1)+";");
        _dialect.AddParameter(cmd,"AccountId",0,DbType.Int64,accountId);
        if(except is not null)_dialect.AddParameter(cmd,"Except",1,DbType.Int64,except.Value);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Writes one audit row. The entity type is fixed to NotificationAccount, the id is written as
    /// invariant-culture text, and a null reason is stored as DBNull.
    /// </summary>
    private async Task InsertAccountAuditAsync(DbConnection c,DbTransaction tx,long accountId,string eventType,string actor,string? reason,string metadata,CancellationToken ct){
        await using var cmd=c.CreateCommand();cmd.Transaction=tx;var e=_dialect.Marker("Event",0);var id=_dialect.Marker("EntityId",1);var op=_dialect.Marker("Operator",2);var rs=_dialect.Marker("Reason",3);var md=_dialect.Marker("Metadata",4);
        cmd.CommandText=$"INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,Reason,SafeMetadata,CreatedUtc) VALUES({e},N'NotificationAccount',{id},{op},{rs},{md},SYSUTCDATETIME());";
        _dialect.AddParameter(cmd,"Event",0,DbType.String,eventType);_dialect.AddParameter(cmd,"EntityId",1,DbType.String,accountId.ToString(CultureInfo.InvariantCulture));_dialect.AddParameter(cmd,"Operator",2,DbType.String,actor);_dialect.AddParameter(cmd,"Reason",3,DbType.String,(object?)reason??DBNull.Value);_dialect.AddParameter(cmd,"Metadata",4,DbType.String,metadata);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
    private static async Task<string> ReadDefaultCountryCallingCodeAsync(DbConnection connection,DbTransaction transaction,CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="SELECT TOP(1) DefaultCountryCode FROM dbo.CompanyProfile ORDER BY CompanyProfileId;";
        var value=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Uses the profile with the lowest id, and falls back to a fixed default code when no
        // profile row exists or its value is NULL.
        return value is null || value is DBNull ? "+967" : Convert.ToString(value) ?? "+967";
    }
    private static void ValidatePhone(string original,bool primary,bool enabled){if(string.IsNullOrWhiteSpace(original))throw new ArgumentException("Phone is required.");if(primary&&!enabled)throw new ArgumentException("Primary phone must be enabled.");}
    /// <summary>
    /// Policy bytes p, d and c must be 0 to 2. A render format, when given, must be 1 or 2. Content
    /// modes 0 and 1 require one, so c=1 with r=null throws, while c=2 with r=null passes.
    /// </summary>
    private static void ValidateOperation(string code,byte p,byte d,byte c,byte? r,bool validateCode=true){
        if(validateCode&&!AccountOperationCatalog.IsSupported(code))throw new ArgumentException("Unsupported operation code.");
        if(p>2||d>2||c>2)throw new ArgumentException("Operation policy value is out of range.");
        if(r.HasValue&&r!=1&&r!=2)throw new ArgumentException("Render format must be PNG or PDF.");
        if(c<=1&&r is not (1 or 2))throw new ArgumentException("PNG/PDF is required for file content.");
    }
    private static void ValidateRowVersion(byte[] rv){if(rv is null||rv.Length!=8)throw new ArgumentException("SQL rowversion must be exactly 8 bytes.");}
    /// <summary>
    /// Detects duplicates by searching the exception message, case-insensitively, for any of four
    /// substrings. This works across providers, but an error that never mentions them is not
    /// treated as a duplicate.
    /// </summary>
    private static bool IsUniqueViolation(DbException ex)=>ex.Message.Contains("UNIQUE",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("duplicate",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("2601",StringComparison.OrdinalIgnoreCase)||ex.Message.Contains("2627",StringComparison.OrdinalIgnoreCase);
}
