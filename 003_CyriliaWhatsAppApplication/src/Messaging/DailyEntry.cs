/*
 * Selects the daily-entry document rule that applies to an account, an optional group link, a
 * source document and a direction, and turns a daily-entry JSON snapshot into template variables.
 * Resolve filters rules by owner, document and direction, puts the most specific match first and
 * rejects ties. Prepare builds values through Values, checks the template's balance variable
 * against the balance setting and freezes the payload. ValidateContent checks that a binding's
 * output fits the requested content mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Domain;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class DailyEntryDocumentRuleResolver
{
    public static DailyEntryRuleSelection Resolve(
        IEnumerable<DailyEntryDocumentRule> rules,
        long accountId,
        long? groupLinkId,
        DailyEntrySourceDocumentKey document,
        DailyEntryDirection direction)
    {
        // A null document is allowed; it then matches only rules that have no document.
        document?.Validate();
        // A null group link is allowed, but zero or negative ids are rejected, and the query
        // direction must be concrete, never All.
        if (accountId <= 0 || groupLinkId is <= 0 ||
            direction is not (DailyEntryDirection.Inbound or DailyEntryDirection.Outbound))
        {
            throw new ArgumentException("Resolution requires an account and a nonzero direction.");
        }
        var matches = rules.Where(x =>
            ((x.Scope == DailyEntryRuleScope.Global && x.OwnerId == 0) ||
            (x.Scope == DailyEntryRuleScope.Account && x.OwnerId == accountId) ||
            (x.Scope == DailyEntryRuleScope.GroupLink && groupLinkId == x.OwnerId)) &&
            (x.Document is null || x.Document == document) &&
            (x.Direction == DailyEntryDirection.All || x.Direction == direction))
        .OrderByDescending(x => x.Scope)
        .ThenByDescending(x => x.Document is not null)
        .ThenByDescending(x => x.Direction != DailyEntryDirection.All)
        .ToArray();
        // With no match, a local notice binding is returned with a null rule.
        if (matches.Length == 0)
        {
            return new DailyEntryRuleSelection(null, TemplateDeliveryBinding.Local(
                ManualTemplateDocumentKind.DailyEntryNotice), "InheritedLocalDailyEntryText");
        }
        var first = matches[0];
        // Another match with the same rank as the winner (same scope, same document presence, same
        // direction) makes the choice ambiguous, so it fails instead of picking one arbitrarily.
        if (matches.Skip(1).Any(x => x.Scope == first.Scope &&
            (x.Document is null) == (first.Document is null) &&
            x.Direction == first.Direction))
        {
            throw new InvalidOperationException("DailyEntryRulePriorityConflict");
        }
        // The binding is returned even when the rule is disabled; the reason text reports disabled
        // before it checks for an unconfigured binding.
        return new(
            first,
            first.Binding,
            first.IsEnabled ? first.Binding.IsUnconfigured ? "DailyEntryRuleNotConfigured" :
                "DailyEntryRuleSelected" : "DailyEntryRuleDisabled");
    }
}

public static class DailyEntryTemplatePayloadMapper
{
    public static Dictionary<string, object> Values(string snapshot, bool showBalance)
    {
        // The snapshot must hold a DailyEntry object with an Amount; GetProperty throws when
        // either is missing.
        using var document = JsonDocument.Parse(snapshot);
        var row = document.RootElement.GetProperty("DailyEntry");
        var amount = row.GetProperty("Amount").GetDecimal();
        // Amount must be nonzero and carry at most four decimals; for example, 12.34567 rounds to
        // 12.3457, which differs from the input, so it is rejected.
        if (amount == 0 || Math.Abs(amount) > 999_999_999_999_999_999.9999M ||
            decimal.Round(amount, 4, MidpointRounding.ToEven) != amount)
        {
            throw new ArgumentException("DailyEntry amount is outside the exact contract.");
        }
        var businessDate = row.GetProperty("BusinessDate").GetDateTime();
        var values = new Dictionary<string, object>
        {
            ["document_type"] = Value("DocumentName", 120, true), ["document_number"] = Value("DocumentNumber", 64, true),
            ["document_date"] = businessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["account_name"] = Value("AccountName", 200, true), ["movement_direction"] = amount < 0 ? "عليكم" : "لكم",
            ["notification_title"] = "إشعار حركة", ["amount"] = Math.Abs(amount),
            ["currency_name"] = Value("CurrencyName", 64, true), ["description"] = Value("Notes", 4096, false)
        };
        // Optional fields are added only when non-blank, so templates never receive empty keys for
        // them.
        foreach (var (provider, local, maximum) in new[]
        { ("AccountNumber", "account_number", 64), ("BranchName", "branch_name", 120) })
        {
            var value = Value(provider, maximum, false);
            if (!string.IsNullOrWhiteSpace(value)) values[local] = value;
        }
        if (showBalance)
        {
            // Balance is read only when it is shown and may be zero or negative; "0.####" drops
            // trailing zeros, so 1500.5000 becomes "1500.5" followed by the currency name.
            var balance = row.GetProperty("Balance").GetDecimal();
            if (decimal.Round(balance, 4, MidpointRounding.ToEven) != balance)
                throw new ArgumentException("DailyEntry balance cannot be rounded implicitly.");
            values["balance_text"] = balance.ToString("0.####", CultureInfo.InvariantCulture) + " " + values["currency_name"];
        }
        return values;

        string Value(string key, int maximum, bool required = false)
        {
            // A missing or null property reads as an empty string; any other value uses the
            // element's text.
            var raw = row.TryGetProperty(key, out var item) && item.ValueKind != JsonValueKind.Null ? item.ToString() : "";
            // Rejects values that are over-length, required values that are blank, and any control
            // character other than tab, newline or carriage return.
            if (raw.Length > maximum || (required && string.IsNullOrWhiteSpace(raw)) || raw.Any(x => char.IsControl(x) && x is not
                '\t' and not '\n' and not '\r'))
                throw new ArgumentException("Invalid DailyEntry field: " + key);
            return raw;
        }
    }

    /// <summary>Creates a complete immutable payload; a hidden balance is rejected when the template requires or defaults it.</summary>
    public static PreparedTemplateDelivery Prepare(TemplateDeliveryBinding binding, string snapshot, bool showBalance, string caption = "")
    {
        var values = Values(snapshot, showBalance);
        values["message_caption"] = caption;
        // A binding without a revision yields an empty schema, so the balance check below passes.
        using var schema = JsonDocument.Parse(binding.Revision?.VariablesSchemaJson ?? "{}");
        // A hidden balance means no balance_text value exists, so a schema that requires or
        // defaults it cannot be satisfied.
        if (!showBalance && schema.RootElement.TryGetProperty("balance_text", out var variable))
        {
            if (variable.TryGetProperty("defaultValue", out _) ||
                (variable.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.True))
                throw new ArgumentException("DailyEntry hidden balance is incompatible with a required/default balance field.");
        }
        return CyriliaTemplatePayloadMapper.Freeze(binding, ManualTemplateDocumentKind.DailyEntryNotice, values);
    }

    public static void ValidateContent(TemplateDeliveryBinding binding, TransferDeliveryContentMode mode)
    {
        binding.Validate(false);
        if (!Enum.IsDefined(mode))
            throw new ArgumentException("Invalid content mode.");
        // Carrier-default dispatch skips content-mode checks.
        if (binding.Method == ProviderTemplateDispatchMethod.CarrierDefault)
            return;
        if (binding.Output == ProviderTemplateOutputType.Text)
        {
            // Text output accepts only the text-only mode.
            if (mode != TransferDeliveryContentMode.TextOnly)
                throw new TemplateContentModeException("اختر قالب PDF أو صورة لإرسال ملف اليومية.");
            return;
        }
        TemplateTransferContent.Validate(binding, mode);
    }

}
