/*
 * Turns a snapshot of legacy tables into a migration plan made of planned entities and issues.
 * Each entity carries a type, a legacy key, a hash and a map of string fields. Build runs a fixed
 * series of per-table steps that all append to the same two lists. Most bad rows become issues
 * rather than exceptions: Block gives severity 2, the rest use severity 1. A row with no ID throws
 * from Key. After the steps, repeated type-and-key pairs are flagged, both lists are sorted
 * ordinally and the plan is hashed.
 */
namespace Cyrilia.WhatsApp.Migration;

using System.Globalization;
using Cyrilia.WhatsApp.Domain.Phones;

internal sealed class LegacyMigrationPlanner
{
    /// <summary>
    /// Stamped into every plan that Build produces.
    /// </summary>
    private const string ToolVersion = "1.0";
    public LegacyMigrationPlan Build(LegacySnapshot snapshot, string productDatabaseFingerprint, string defaultCountryCallingCode)
    {
        // Every step below appends to these two lists, so the order of steps only changes list
        // order until the sort at the end.
        var entities=new List<PlannedEntity>();var issues=new List<MigrationIssue>();
        // Require does not stop the run: a missing accounts table adds one blocking Schema issue,
        // and AddAccounts then sees no rows. No other table is required, because Rows treats an
        // absent table as empty.
        Require(snapshot,"tblWhatsapp_Accounts",issues);AddAccounts(snapshot,defaultCountryCallingCode,entities,issues);AddCollections(snapshot,entities,issues);AddGroups(snapshot,defaultCountryCallingCode,entities,issues);AddTemplates(snapshot,entities,issues);AddAutoReply(snapshot,entities,issues);AddExchangeRates(snapshot,entities,issues);AddSchedules(snapshot,entities,issues);AddDeviceRouteIntents(snapshot,defaultCountryCallingCode,entities,issues);AddSettingsArchive(snapshot,entities);AddDeferredEvidence(snapshot,issues);
        // Entity type and key are joined with the \x1f separator and compared case-insensitively,
        // so "base:A" and "BASE:a" collide. For example, two tblW_Groups rows with ID "7" give two
        // AccountCollection "7" entities and one blocking issue, taken from the first of the pair.
        // The duplicates stay in the plan.
        foreach(var duplicate in entities.GroupBy(x=>x.EntityType+"\x1f"+x.LegacyKey,StringComparer.OrdinalIgnoreCase).Where(x=>x.Count()>1)){var first=duplicate.First();issues.Add(new(2,first.EntityType,first.LegacyKey,"DUPLICATE_LEGACY_KEY","More than one Legacy row resolves to the same migration key."));}
        // Issues are ordered by descending severity, so blocking severity-2 entries come first.
        // Entities are ordered by type and then by key, both ordinally, which keeps the output
        // order independent of the order of the steps.
        var plan=new LegacyMigrationPlan(1,ToolVersion,DateTime.UtcNow,snapshot.LegacyDatabaseFingerprint,productDatabaseFingerprint,defaultCountryCallingCode,entities.OrderBy(x=>x.EntityType,StringComparer.Ordinal).ThenBy(x=>x.LegacyKey,StringComparer.Ordinal).ToArray(),issues.OrderByDescending(x=>x.Severity).ThenBy(x=>x.EntityType,StringComparer.Ordinal).ThenBy(x=>x.LegacyKey,StringComparer.Ordinal).ToArray(),snapshot.DeferredRowCounts,string.Empty);return plan.WithComputedHash();
    }
    private static void AddAccounts(LegacySnapshot snapshot,string countryCode,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // The entity key is the row ID, not AccountID. An account without AccountID is blocked and
        // none of its phones are planned.
        foreach(var row in Rows(snapshot,"tblWhatsapp_Accounts")){var key=Key(row);var exchangeId=row.Text("AccountID");if(string.IsNullOrWhiteSpace(exchangeId)){issues.Add(Block("NotificationAccount",key,"ACCOUNT_ID_MISSING","AccountID is required to create a stable NotificationAccount."));continue;}
            Add(entities,"NotificationAccount",key,new Dictionary<string,string?>{["ExchangeAccountId"]=exchangeId,["AccountNumber"]=row.Text("AccountNumber"),["AccountName"]=row.Text("AccountName"),["IsEnabled"]="true"});
            // Phone keys use each entry's position in the split list, not a running count. If
            // entry 1 of three fails, the keys are "12:0" and "12:2". Only index 0 is primary, so
            // a failing first entry leaves the account without a primary phone.
            var split=PhoneNumberNormalizer.SplitAndNormalizeLegacy(row.Text("PhoneNumbers"),countryCode);
            for(var index=0;index<split.Count;index++){var phone=split[index];if(!phone.Success){issues.Add(new(1,"AccountPhone",key,"PHONE_INVALID","Phone '"+phone.Original+"' was not planned: "+phone.Error));continue;}Add(entities,"AccountPhone",key+":"+index.ToString(CultureInfo.InvariantCulture),new Dictionary<string,string?>{["AccountLegacyKey"]=key,["OriginalPhone"]=phone.Original,["NormalizedPhone"]=phone.E164,["IsPrimary"]=index==0?"true":"false",["IsEnabled"]="true"});}
        }
    }
    private static void AddCollections(LegacySnapshot snapshot,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // Collection codes are derived from the row ID, for example "LEGACY-4", and DisplayName
        // falls back to a generated name when Name is null.
        foreach(var row in Rows(snapshot,"tblW_Groups")){var key=Key(row);Add(entities,"AccountCollection",key,new Dictionary<string,string?>{["CollectionCode"]="LEGACY-"+key,["DisplayName"]=row.Text("Name") ?? "Legacy collection "+key,["LegacyId"]=row.Text("ID"),["IsEnabled"]="true"});}
        // Both columns must read as Int64. Their text is then stored as the legacy keys of the
        // collection row and the account row.
        foreach(var row in Rows(snapshot,"tblW_GroupsItems")){var key=Key(row);if(row.Int64("ParentID") is null || row.Int64("ItemID") is null){issues.Add(Block("AccountCollectionItem",key,"COLLECTION_LINK_INVALID","ParentID and ItemID are required."));continue;}Add(entities,"AccountCollectionItem",key,new Dictionary<string,string?>{["CollectionLegacyKey"]=row.Text("ParentID"),["AccountLegacyKey"]=row.Text("ItemID")});}
    }
    private static void AddGroups(LegacySnapshot snapshot,string countryCode,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // Groups are keyed by the provider ID in column "ID" through row.Text, not Key. An empty
        // ID is therefore reported under "<empty>" instead of throwing. Several such rows all
        // share that issue key.
        foreach(var row in Rows(snapshot,"tblWhatsappgroups")){var provider=row.Text("ID");if(string.IsNullOrWhiteSpace(provider)){issues.Add(Block("WhatsAppGroup","<empty>","GROUP_ID_MISSING","Provider group ID is empty."));continue;}Add(entities,"WhatsAppGroup",provider,new Dictionary<string,string?>{["ProviderGroupId"]=provider,["GroupName"]=row.Text("Name") ?? provider,["IsEnabled"]="true",["AutoReplyPolicy"]="0"});}
        // A link points to its group by provider ID and to its account by AccountID, not by row
        // keys. Its phone list becomes GroupAutoReplyMember entities keyed link:index, and invalid
        // numbers are skipped with a severity-1 issue.
        foreach(var row in Rows(snapshot,"tblLinkWhatsappGroups")){var key=Key(row);var providerGroup=row.Text("GroupID");var accountExchangeId=row.Text("AccountID");if(string.IsNullOrWhiteSpace(providerGroup) || string.IsNullOrWhiteSpace(accountExchangeId)){issues.Add(Block("AccountGroupLink",key,"GROUP_LINK_INVALID","GroupID and AccountID are required."));continue;}Add(entities,"AccountGroupLink",key,new Dictionary<string,string?>{["GroupLegacyKey"]=providerGroup,["AccountExchangeId"]=accountExchangeId,["IsEnabled"]="true"});var split=PhoneNumberNormalizer.SplitAndNormalizeLegacy(row.Text("PhoneNumbers"),countryCode);for(var index=0;index<split.Count;index++){var phone=split[index];if(!phone.Success){issues.Add(new(1,"GroupAutoReplyMember",key,"GROUP_PHONE_INVALID","Group member '"+phone.Original+"' was not planned: "+phone.Error));continue;}Add(entities,"GroupAutoReplyMember",key+":"+index.ToString(CultureInfo.InvariantCulture),new Dictionary<string,string?>{["GroupLegacyKey"]=providerGroup,["OriginalPhone"]=phone.Original,["NormalizedPhone"]=phone.E164,["IsEnabled"]="true"});}}
    }
    private static void AddTemplates(LegacySnapshot snapshot,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // Both template tables map to MessageTemplate. The "base:" and "special:" prefixes in
        // AddTemplate keep the same ID in the two tables from colliding, for example "base:5" and
        // "special:5".
        foreach(var row in Rows(snapshot,"tblWhatsappMessagesTempltes")) AddTemplate(row,false,entities,issues);
        foreach(var row in Rows(snapshot,"tblWhatsappMessagesSpecialTempltes")) AddTemplate(row,true,entities,issues);
    }
    private static void AddTemplate(LegacyRow row,bool special,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // An empty template is a severity-1 skip, not a blocker.
        var key=Key(row);var text=row.Text("TemplateContent");if(string.IsNullOrWhiteSpace(text)){issues.Add(new(1,"MessageTemplate",key,"TEMPLATE_EMPTY","Empty template was skipped."));return;}
        // IsGroup is set only for special rows that have a boolean value, and null otherwise.
        // ParentLegacyKey is always null for base templates.
        Add(entities,"MessageTemplate",(special?"special:":"base:")+key,new Dictionary<string,string?>{["TemplateCode"]=(special?"LEGACY-SPECIAL-":"LEGACY-")+key,["DisplayName"]=row.Text("TemplateName") ?? "Legacy template "+key,["TemplateText"]=text,["IsGroup"]=special && row.Boolean("IsGroup") is {} group ? Bool(group): null,["ParentLegacyKey"]=special?row.Text("ParentID"):null});
    }
    private static void AddAutoReply(LegacySnapshot snapshot,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // Base commands are indexed by ID, and rows without an ID are dropped. ToDictionary throws
        // an ArgumentException if two rows share an ID.
        var commands=Rows(snapshot,"tblLS_AutoReplyCommands").Where(x=>x.Int64("ID") is not null).ToDictionary(x=>x.Int64("ID")!.Value,x=>x);
        foreach(var row in Rows(snapshot,"tblAutoReplyCommands"))
        {
            // The number is the matched base command's TheNumber, or AutoReplyID when no row
            // matches; -1 is only a lookup value when AutoReplyID is null. For example,
            // AutoReplyID 3 with base row 3 holding TheNumber 12 gives 12, and with no row 3 it
            // gives 3.
            var key=Key(row);var autoReplyId=row.Int64("AutoReplyID");commands.TryGetValue(autoReplyId ?? -1,out var baseCommand);var number=baseCommand?.Int64("TheNumber") ?? autoReplyId;var symbol=row.Text("Symbole");
            // A row is blocked only when it has neither a number nor an alias.
            if(number is null && string.IsNullOrWhiteSpace(symbol)){issues.Add(Block("AutoReplyCommand",key,"AUTO_REPLY_IDENTITY_MISSING","Neither AutoReplyID/Legacy number nor alias symbol is available."));continue;}
            // ActionCode is "LEGACY_12" when a number exists and "LEGACY_CUSTOM_" plus the key
            // otherwise. HandlerKind is "1" only when a text reply is present. ServiceName tries
            // the row, then the base command, then a generated name.
            Add(entities,"AutoReplyCommand",key,new Dictionary<string,string?>{["ActionCode"]=number is null?"LEGACY_CUSTOM_"+key:"LEGACY_"+number.Value.ToString(CultureInfo.InvariantCulture),["LegacyNumber"]=number?.ToString(CultureInfo.InvariantCulture),["ServiceName"]=row.Text("ServiceName") ?? baseCommand?.Text("Name") ?? "Legacy service "+key,["HandlerKind"]=string.IsNullOrWhiteSpace(row.Text("TextReply")) ? "0":"1",["TextReply"]=row.Text("TextReply"),["IsActive"]=Bool(row.Boolean("IsActive") ?? true),["AliasText"]=symbol});
        }
    }
    private static void AddExchangeRates(LegacySnapshot snapshot,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // DisplayOrder counts only planned rates, so skipped rows leave no gaps. Rows A, an empty
        // name, then C get orders 1 and 2.
        var ordinal=0;
        foreach(var row in Rows(snapshot,"tblWhatsapp_PriceCurrency")){var key=Key(row);var currency=row.Text("CurrencyName");if(string.IsNullOrWhiteSpace(currency)){issues.Add(new(1,"PublishedExchangeRate",key,"CURRENCY_NAME_EMPTY","Rate was skipped."));continue;}Add(entities,"PublishedExchangeRate",key,new Dictionary<string,string?>{["CurrencyName"]=currency,["BuyPrice"]=row.Text("BuyPrice"),["SellPrice"]=row.Text("SellPrice"),["IsEnabled"]=Bool(row.Boolean("IsActive") ?? true),["DisplayOrder"]=(++ordinal).ToString(CultureInfo.InvariantCulture),["LegacyId"]=row.Text("ID")});}
    }
    private static void AddSchedules(LegacySnapshot snapshot,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // Only ArgumentException, FormatException and OverflowException are caught and turned into
        // a blocking issue carrying the exception message. Any other exception leaves Build.
        foreach(var row in Rows(snapshot,"tblWhatsapp_Jobs")){var key=Key(row);try{
            // A missing SchedulID is mapped as 0. The checked cast throws OverflowException for
            // values outside the int range, and that lands in the catch below.
            var recurrence=Application.Scheduling.LegacySchedulerMapper.RecurrenceFromLegacyId(checked((int)(row.Int64("SchedulID") ?? 0)));var task=Application.Scheduling.LegacySchedulerMapper.TaskFromLegacyName(row.Text("Name") ?? string.Empty);var target=Application.Scheduling.LegacySchedulerMapper.TargetFromLegacyName(row.Text("SchedulType"));var time=Application.Scheduling.LegacySchedulerMapper.ParseLegacyTime(row.Text("TheTime") ?? string.Empty,row.Text("PeriodType"));
            // Enum results are stored as their byte values, and the time zone is fixed for every
            // job. TargetReference prefers AccountGroupID and falls back to PhoneNumbers.
            Add(entities,"ScheduledJob",key,new Dictionary<string,string?>{["DisplayName"]=row.Text("Name") ?? "Legacy job "+key,["TaskKind"]=((byte)task).ToString(CultureInfo.InvariantCulture),["RecurrenceKind"]=((byte)recurrence).ToString(CultureInfo.InvariantCulture),["LocalTime"]=time.ToString(),["TimeZoneId"]="Arab Standard Time",["TargetKind"]=((byte)target).ToString(CultureInfo.InvariantCulture),["TargetReference"]=row.Text("AccountGroupID") ?? row.Text("PhoneNumbers"),["DestinationKind"]=Destination(row.Int64("Receivers")),["Caption"]=row.Text("Caption"),["LegacyId"]=row.Text("ID")});
        }catch(Exception exception) when(exception is ArgumentException or FormatException or OverflowException){issues.Add(Block("ScheduledJob",key,"SCHEDULE_MAPPING_FAILED",exception.Message));}}
    }
    private static void AddSettingsArchive(LegacySnapshot snapshot,ICollection<PlannedEntity> entities)
    {
        // Settings are archived as raw name and value text with no validation and no issues. Keys
        // are prefixed with the table name so equal IDs in the two tables stay distinct. Only the
        // presence of a binary value in "Clisha" is recorded.
        foreach(var table in new[]{"tblWhatsappMainSettings","tblWhatsappGeneralSettings"})foreach(var row in Rows(snapshot,table)){var key=Key(row);Add(entities,"LegacySettingArchive",table+":"+key,new Dictionary<string,string?>{["LegacyTable"]=table,["LegacyKey"]=key,["SettingName"]=row.Text("Name"),["SettingValue"]=row.Text("Value"),["IsGroup"]=row.Boolean("IsGroup") is null?null:Bool(row.Boolean("IsGroup")!.Value),["ParentLegacyKey"]=row.Text("ParentID"),["HasBinaryPayload"]=Bool(row.HasBinary("Clisha"))});}
    }
    private static void AddDeviceRouteIntents(LegacySnapshot snapshot,string countryCode,ICollection<PlannedEntity> entities,ICollection<MigrationIssue> issues)
    {
        // A device without an ID cannot be referenced and is dropped. Two devices with the same ID
        // make ToDictionary throw.
        var devices=Rows(snapshot,"tblWhatsappLinkedDevices").Where(x=>x.Int64("ID") is not null).ToDictionary(x=>x.Int64("ID")!.Value);
        // Rows without AccountMobileID are grouped under -1. Branch lists from all rows of a
        // device are merged and deduplicated case-insensitively, so "1-2" and "2,3" become 1, 2,
        // 3.
        var branches=Rows(snapshot,"tblWhatsappLinkedDevicesBranches").GroupBy(x=>x.Int64("AccountMobileID") ?? -1).ToDictionary(x=>x.Key,x=>x.SelectMany(row=>SplitLegacyList(row.Text("BranchesID"))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        foreach(var operation in Rows(snapshot,"tblWhatsappLinkedDevicesOperations"))
        {
            var key=Key(operation);var deviceId=operation.Int64("AccountMobileID");if(deviceId is null || !devices.TryGetValue(deviceId.Value,out var device)){issues.Add(Block("LegacyDeviceRouteIntent",key,"DEVICE_REFERENCE_MISSING","The Legacy routing operation does not reference a known linked device."));continue;}
            // A sender that fails normalization is still planned with its raw text and gets a
            // severity-1 issue.
            var rawSender=device.Text("AccountMobile");var normalized=PhoneNumberNormalizer.Normalize(rawSender,countryCode);var sender=normalized.Success ? normalized.E164 : rawSender;if(!normalized.Success)issues.Add(new(1,"LegacyDeviceRouteIntent",key,"DEVICE_REPAIR_REQUIRED","The Legacy sender address was preserved as evidence but must be matched to a newly paired Belritra session."));
            var (operationCode,destinationType)=LegacyRouteTask(operation.Int64("TaskID"));
            // One intent is planned per branch, keyed operation:branch. A device with no branches
            // gets a single "*" scope.
            foreach(var scope in branches.TryGetValue(deviceId.Value,out var values) && values.Length>0 ? values : new[]{"*"})
                Add(entities,"LegacyDeviceRouteIntent",key+":"+scope,new Dictionary<string,string?>{["LegacySenderAddress"]=sender,["OperationCode"]=operationCode,["BranchScope"]=scope,["DestinationType"]=destinationType.ToString(CultureInfo.InvariantCulture),["WasEnabled"]=Bool(operation.Boolean("Enabled") ?? true)});
        }
        // A single summary issue keyed "all" is added when at least one intent was planned.
        if(entities.Any(x=>x.EntityType=="LegacyDeviceRouteIntent"))issues.Add(new(1,"LegacyDeviceRouteIntent","all","SESSION_REPAIR_REQUIRED","Legacy routing intent was preserved disabled. Pair Belritra sessions again, then assign each intent in the Provider screen; no token or provider session was imported."));
    }
    private static void AddDeferredEvidence(LegacySnapshot snapshot,ICollection<MigrationIssue> issues)
    {foreach(var item in snapshot.DeferredRowCounts.Where(x=>x.Value>0))issues.Add(new(1,"DeferredHistory",item.Key,"HISTORY_NOT_IMPORTED",$"{item.Value} row(s) remain in the read-only Legacy archive and were not placed in live queues."));}
    /// <summary>
    /// Splits on dash, comma, semicolon, pipe and space, and drops empty parts, so "4; 7|9" gives
    /// 4, 7, 9.
    /// </summary>
    private static IReadOnlyList<string> SplitLegacyList(string? value)=>string.IsNullOrWhiteSpace(value) ? Array.Empty<string>() : value.Split(new[]{'-',',',';','|',' '},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Where(x=>x.Length>0).ToArray();
    /// <summary>
    /// A null or unknown task ID falls through to ("*", 0).
    /// </summary>
    private static (string Operation,byte Destination) LegacyRouteTask(long? taskId)=>taskId switch{1=>("AutoReply",(byte)0),2=>("*",(byte)1),3=>("*",(byte)2),4=>("Manual",(byte)1),5=>("Manual",(byte)2),_=>("*",(byte)0)};
    private static void Require(LegacySnapshot snapshot,string table,ICollection<MigrationIssue> issues)
    {if(!snapshot.Tables.TryGetValue(table,out var value) || !value.Exists)issues.Add(Block("Schema",table,"REQUIRED_TABLE_MISSING","Legacy table dbo."+table+" was not found."));}
    /// <summary>
    /// Does not check Exists; a listed table returns whatever rows it holds.
    /// </summary>
    private static IReadOnlyList<LegacyRow> Rows(LegacySnapshot snapshot,string table)=>snapshot.Tables.TryGetValue(table,out var value) ? value.Rows : Array.Empty<LegacyRow>();
    /// <summary>
    /// Nothing in Build catches this InvalidOperationException, so one row without an ID ends the
    /// whole run.
    /// </summary>
    private static string Key(LegacyRow row)=>row.Text("ID") ?? throw new InvalidOperationException(row.Table+" row has no ID.");
    /// <summary>
    /// The entity hash is computed from its type, key and field map together.
    /// </summary>
    private static void Add(ICollection<PlannedEntity> entities,string type,string key,IReadOnlyDictionary<string,string?> data)=>entities.Add(new(type,key,Hashing.Entity(type,key,data),data));
    private static MigrationIssue Block(string entity,string key,string code,string message)=>new(2,entity,key,code,message);
    private static string Bool(bool value)=>value ? "true" : "false";
    /// <summary>
    /// Receivers 2 and 3 are kept, and anything else, null included, maps to "1".
    /// </summary>
    private static string Destination(long? receivers)=>receivers switch{2=>"2",3=>"3",_=>"1"};
}
