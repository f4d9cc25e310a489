/*
 * Defines daily-entry notice rules that are scoped as general, per account or per group link, and
 * picks the one rule that applies to an account, an optional group link, a source document and a
 * direction. The resolver filters rules by owner, document and direction, then orders them by
 * descending Scope value, with document-specific rules before generic ones and direction-specific
 * rules before Any. When no rule matches, it falls back to local text. The overlap policy checks
 * its input and never suppresses either message; it only returns a warning.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record DailyEntryDocumentRule(long Id, DailyEntryRuleScope Scope, long OwnerId,
 DailyEntrySourceDocumentKey? Document, DailyEntryDirection Direction, bool IsEnabled,
 TemplateDeliveryBinding Binding, string? RowVersion = null, string? BindingRowVersion = null)
{
 public TemplateProducerKey Producer => new(TemplateProducerKind.DailyEntryRule, Id);
 public static DailyEntryDocumentRule New(DailyEntryRuleScope scope, long ownerId) =>
  new(0, scope, ownerId, null, DailyEntryDirection.Any, true, TemplateDeliveryBinding.New(ManualTemplateDocumentKind.DailyEntryNotice));
 public void Validate()
 {
  // General rules must have owner 0 and every other defined scope needs a positive owner, which is
  // how the resolver matches OwnerId against the account or group-link id.
  if (Id < 0 || !Enum.IsDefined(typeof(DailyEntryRuleScope), Scope) || !Enum.IsDefined(typeof(DailyEntryDirection), Direction) ||
   (Scope == DailyEntryRuleScope.General ? OwnerId != 0 : OwnerId <= 0) ||
   Binding.DocumentType != ManualTemplateDocumentKind.DailyEntryNotice)
   throw new ArgumentException("Invalid DailyEntry rule.");
  Document?.Validate(); Binding.Validate(true);
 }
}
public sealed record DailyEntryRuleSelection(DailyEntryDocumentRule? Rule, TemplateDeliveryBinding Binding, string Reason)
{ public bool Disabled => Rule is { IsEnabled: false }; }
public static class DailyEntryDocumentRuleResolver
{
 public static DailyEntryRuleSelection Resolve(IEnumerable<DailyEntryDocumentRule> rules, long accountId, long? groupLinkId,
  DailyEntrySourceDocumentKey document, DailyEntryDirection direction)
 {
  // A null group link is allowed, but zero or a negative id is not, and the Any direction is
  // rejected because rules are matched against a concrete sign.
  document?.Validate(); if (accountId <= 0 || (groupLinkId is <= 0) || direction is not DailyEntryDirection.Positive and not DailyEntryDirection.Negative) throw new ArgumentException("Resolution requires an account and a nonzero direction.");
  var matches = rules.Where(x => (x.Scope == DailyEntryRuleScope.General && x.OwnerId == 0) ||
    (x.Scope == DailyEntryRuleScope.Account && x.OwnerId == accountId) ||
    (x.Scope == DailyEntryRuleScope.GroupLink && groupLinkId == x.OwnerId))
   .Where(x => x.Document is null || x.Document == document)
   .Where(x => x.Direction is DailyEntryDirection.Any || x.Direction == direction)
   // GroupLink > Account > Default is intentional singleton inheritance, not destination concatenation.
   .OrderByDescending(x => x.Scope).ThenByDescending(x => x.Document is not null).ThenByDescending(x => x.Direction is not DailyEntryDirection.Any).ToArray();
  if (matches.Length == 0) return new(null, TemplateDeliveryBinding.Local(ManualTemplateDocumentKind.DailyEntryNotice), "InheritedLocalDailyEntryText");
  var first = matches[0];
  // A tie on scope, document presence and direction leaves no single winner, so this throws
  // instead of picking by input order.
  if (matches.Skip(1).Any(x => x.Scope == first.Scope && x.Document is null == first.Document is null && x.Direction == first.Direction))
   throw new InvalidOperationException("DailyEntryRulePriorityConflict");
  // A disabled rule is still returned with its binding; the disabled reason takes precedence over
  // the not-configured reason.
  return new(first, first.Binding, !first.IsEnabled ? "DailyEntryRuleDisabled" : first.Binding.IsUnconfigured ? "DailyEntryRuleNotConfigured" : "DailyEntryRuleSelected");
 }
}
public sealed record DailyEntryOverlapDecision(bool SuppressDailyEntry, bool SuppressTransfer, string Warning);
public static class DailyEntryOverlapPolicy
{ public static DailyEntryOverlapDecision Evaluate(DailyEntryOverlapPreference preference, bool transferServesDestination, string purpose) => !Enum.IsDefined(typeof(DailyEntryOverlapPreference), preference) || string.IsNullOrWhiteSpace(purpose) ? throw new ArgumentException("Invalid overlap request.") : new(false, false, transferServesDestination ? "DailyEntryTransferRelationshipUnverified" : "TransferDoesNotServeDestination"); }
