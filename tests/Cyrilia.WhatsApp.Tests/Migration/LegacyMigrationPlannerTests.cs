/*
 * Feeds LegacyMigrationPlanner a hand-built legacy snapshot of account, group and template tables
 * plus a row count for the message history table, then checks the planned entities, the issues
 * raised and the plan hash. The snapshot includes deliberate gaps so each issue code has one
 * source.
 */
using Cyrilia.WhatsApp.Migration;
using Xunit;
using Row = System.Collections.Generic.Dictionary<string, object?>;

namespace Cyrilia.WhatsApp.Tests.Migration;

public class LegacyMigrationPlannerTests
{
    /// <summary>
    /// Account row 2 has no AccountID, template 2 is blank, and the phone field joins two numbers
    /// around an "x" piece; these produce the expected issues.
    /// </summary>
    private static LegacySnapshot Snapshot() => new("legacy", new Dictionary<string, LegacyTableSnapshot>
    {
        ["tblWhatsapp_Accounts"] = Table("tblWhatsapp_Accounts",
            new Row { ["ID"] = 1, ["AccountID"] = 100, ["AccountName"] = "Ali", ["PhoneNumbers"] = "0771234567-x-00967733333333" },
            new Row { ["ID"] = 2, ["AccountID"] = null }),
        ["tblWhatsappgroups"] = Table("tblWhatsappgroups", new Row { ["ID"] = "G1", ["Name"] = "Branch" }),
        ["tblWhatsappMessagesTempltes"] = Table("tblWhatsappMessagesTempltes",
            new Row { ["ID"] = 1, ["TemplateContent"] = "Hello" },
            new Row { ["ID"] = 2, ["TemplateContent"] = " " }),
        ["tblWhatsappMessagesSpecialTempltes"] = Table("tblWhatsappMessagesSpecialTempltes", new Row { ["ID"] = 1, ["TemplateContent"] = "Group hello", ["IsGroup"] = 1 }),
    }, new Dictionary<string, long> { ["tblWhatsappMessages"] = 5 });

    /// <summary>
    /// Each row is wrapped with its table name, and the table is built with the flag set to true.
    /// </summary>
    private static LegacyTableSnapshot Table(string name, params Row[] rows)
        => new(name, rows.Select(x => new LegacyRow(name, x)).ToArray(), true);

    [Fact]
    public void Snapshot_becomes_entities_and_issues()
    {
        var plan = new LegacyMigrationPlanner().Build(Snapshot(), "product", "+967");

        // Phone keys are account row id and piece index: piece 1 is the "x" fragment, so valid
        // phones are 1:0 and 1:2, only the first marked primary, and entities are expected in
        // order of type name.
        Assert.Equal(
            ["AccountPhone 1:0 +967771234567 true", "AccountPhone 1:2 +967733333333 false", "MessageTemplate base:1", "MessageTemplate special:1", "NotificationAccount 1", "WhatsAppGroup G1"],
            plan.Entities.Select(x => $"{x.EntityType} {x.LegacyKey}" + (x.EntityType == "AccountPhone" ? $" {x.Data["NormalizedPhone"]} {x.Data["IsPrimary"]}" : "")));
        // The IsGroup value 1 from the special template row comes out as the text "true".
        Assert.Equal("true", plan.Entities.Single(x => x.LegacyKey == "special:1").Data["IsGroup"]);
        // The missing account id is severity 2 and the other issues severity 1; the history count
        // of 5 gives a deferred-history issue instead of imported messages.
        Assert.Equal(
            ["2 NotificationAccount ACCOUNT_ID_MISSING", "1 AccountPhone PHONE_INVALID", "1 DeferredHistory HISTORY_NOT_IMPORTED", "1 MessageTemplate TEMPLATE_EMPTY"],
            plan.Issues.Select(x => $"{x.Severity} {x.EntityType} {x.Code}"));
        Assert.True(plan.HasBlockingIssues);
    }

    [Fact]
    public void Plan_hash_is_stable_for_the_same_input()
    {
        var planner = new LegacyMigrationPlanner();
        var first = planner.Build(Snapshot(), "product", "+967");

        // The same input gives the same hash, and changing only the product argument changes it,
        // so the hash covers the target as well as the snapshot.
        Assert.Equal(first.PlanSha256, planner.Build(Snapshot(), "product", "+967").PlanSha256);
        Assert.NotEqual(first.PlanSha256, planner.Build(Snapshot(), "other product", "+967").PlanSha256);
    }
}
