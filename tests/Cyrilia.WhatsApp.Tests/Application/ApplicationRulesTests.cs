/*
 * Pins the application rules with fixed inputs and expected results: retry decisions per provider
 * result and attempt, schedule occurrences and misfire windows, update compatibility against
 * schema bounds, and the reason codes of operational authorization. The time-based cases count
 * from the fixed UTC instant Now, except the spring-forward case, which gives its own start. Two
 * helpers build a baseline schedule and an access policy so that each row varies only the inputs
 * under test.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Updates;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Application;

public class ApplicationRulesTests
{
    /// <summary>
    /// A Wednesday at midnight UTC; schedule rows count forward from it, and retry times are Now
    /// plus the row's delay.
    /// </summary>
    private static readonly DateTime Now = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The delay column is seconds after Now, or null where no retry is planned: a transient
    /// failure on attempt 2 waits 120 s, a rate limit on attempt 4 waits 1800 s, and a transient
    /// failure on attempt 5 goes to dead letter under RetryPolicy.Default.
    /// </summary>
    [Theory]
    [InlineData(ProviderResultClass.Success, 1, OutboundMessageState.Sent, null)]
    [InlineData(ProviderResultClass.TransientFailure, 2, OutboundMessageState.RetryScheduled, 120)]
    [InlineData(ProviderResultClass.RateLimited, 4, OutboundMessageState.RetryScheduled, 1800)]
    [InlineData(ProviderResultClass.TransientFailure, 5, OutboundMessageState.DeadLetter, null)]
    [InlineData(ProviderResultClass.PermanentFailure, 1, OutboundMessageState.Failed, null)]
    public void Retry_policy_backs_off_until_the_attempt_cap(ProviderResultClass result, int attempt, OutboundMessageState state, int? delaySeconds)
    {
        var decision = RetryPolicyCalculator.Decide(result, attempt, Now, RetryPolicy.Default);
        Assert.Equal(state, decision.NextState);
        // A null delay requires NextAvailableUtc to be null too; otherwise it must equal Now plus
        // that many seconds.
        Assert.Equal(delaySeconds is null ? null : Now.AddSeconds(delaySeconds.Value), decision.NextAvailableUtc);
    }

    /// <summary>
    /// Baseline schedule at 09:00 in UTC with the RunImmediatelyWithinWindow misfire policy and a
    /// 30-minute window; tests change the recurrence or use a with-expression for time and zone.
    /// </summary>
    private static ScheduleDefinition Schedule(ScheduleRecurrenceKind recurrence) => new(1, default, recurrence, new TimeOfDay(9, 0), "UTC",
        default, "", default, null, ScheduleMisfirePolicy.RunImmediatelyWithinWindow, TimeSpan.FromMinutes(30), true);

    /// <summary>
    /// From Wednesday midnight UTC, Daily gives 09:00 the same day, Friday gives 09:00 two days
    /// later, and MonthEnd gives 09:00 on the 31st, the month's last day.
    /// </summary>
    [Theory]
    [InlineData(ScheduleRecurrenceKind.Daily, "2025-01-01T09:00:00Z")]
    [InlineData(ScheduleRecurrenceKind.Friday, "2025-01-03T09:00:00Z")]
    [InlineData(ScheduleRecurrenceKind.MonthEnd, "2025-01-31T09:00:00Z")]
    public void Next_occurrence_follows_the_recurrence(ScheduleRecurrenceKind recurrence, string expectedUtc)
    {
        var due = SchedulerRecurrenceCalculator.NextOccurrence(Schedule(recurrence), Now).DueUtc;
        Assert.Equal(DateTime.Parse(expectedUtc).ToUniversalTime(), due);
    }

    [Fact]
    public void Next_occurrence_inside_a_spring_forward_gap_runs_at_the_offset_before_the_gap()
    {
        // In New York, local 02:30 does not exist on the spring-forward day, when clocks jump from
        // 02:00 to 03:00; the expected 07:30 UTC is 02:30 read at the earlier offset of UTC−5,
        // which shows as 03:30 local. The start, 05:00 UTC, is local midnight before the gap.
        var schedule = Schedule(ScheduleRecurrenceKind.Daily) with { LocalTime = new TimeOfDay(2, 30), TimeZoneId = "America/New_York" };
        var due = SchedulerRecurrenceCalculator.NextOccurrence(schedule, new DateTime(2025, 3, 9, 5, 0, 0, DateTimeKind.Utc)).DueUtc;
        Assert.Equal(new DateTime(2025, 3, 9, 7, 30, 0, DateTimeKind.Utc), due);
    }

    [Fact]
    public void Misfire_runs_only_inside_its_window()
    {
        // Ten minutes after the due time lies inside the baseline's 30-minute window, so it may
        // run; an hour after lies outside.
        var schedule = Schedule(ScheduleRecurrenceKind.Daily);
        Assert.True(SchedulerRecurrenceCalculator.IsMisfireRunnable(schedule, Now, Now.AddMinutes(10)));
        Assert.False(SchedulerRecurrenceCalculator.IsMisfireRunnable(schedule, Now, Now.AddHours(1)));
    }

    [Theory]
    [InlineData(1, UpdateCompatibilityDisposition.BlockedSchemaTooOld)]
    [InlineData(3, UpdateCompatibilityDisposition.DatabaseMigrationRequired)]
    [InlineData(4, UpdateCompatibilityDisposition.Safe)]
    [InlineData(5, UpdateCompatibilityDisposition.BlockedUnsafeDowngrade)]
    public void Update_compatibility_compares_schema_with_policy(int current, UpdateCompatibilityDisposition expected)
    {
        // With bounds 2 and 4 in the policy, schema 1 is below the first, 3 lies between them, 4
        // equals the second and 5 exceeds it.
        var policy = new UpdateCompatibilityPolicy("1.2.0", 2, 4, "bundle.zip", new string('a', 64));
        Assert.Equal(expected, UpdateCompatibilityEvaluator.Evaluate(new ProductSchemaState(current), policy).Disposition);
    }

    [Fact]
    public void Update_policy_with_a_bundle_path_is_refused()
    {
        // A bundle name with a parent-directory segment makes Evaluate throw instead of returning
        // a disposition, even for schema 3, which the row above maps to a migration.
        var policy = new UpdateCompatibilityPolicy("1.2.0", 2, 4, "../bundle.zip", new string('a', 64));
        Assert.Throws<InvalidOperationException>(() => UpdateCompatibilityEvaluator.Evaluate(new ProductSchemaState(3), policy));
    }

    /// <summary>
    /// The two string arguments of the access state stay fixed; only login, role, licence flag and
    /// features vary, and with no features passed the list is empty.
    /// </summary>
    private static OperationalAuthorizationPolicy Policy(bool authenticated, ApplicationUserRole role, bool licensed, params string[] features) =>
        new(new OperationalAccessState(authenticated, role, licensed, "Valid", "", features));

    /// <summary>
    /// An unlicensed operator may still run Diagnostics, and the last row expects
    /// ADMINISTRATOR_REQUIRED, not the licence code, for an unlicensed operator on
    /// ManageWorkerService.
    /// </summary>
    [Theory]
    [InlineData(false, ApplicationUserRole.Administrator, true, OperationalOperation.ViewAccounts, "AUTHENTICATION_REQUIRED")]
    [InlineData(true, ApplicationUserRole.Operator, false, OperationalOperation.Diagnostics, "OPERATION_ALLOWED")]
    [InlineData(true, ApplicationUserRole.Operator, false, OperationalOperation.ViewAccounts, "LICENSE_OPERATIONAL_USE_BLOCKED")]
    [InlineData(true, ApplicationUserRole.Operator, true, OperationalOperation.ManageAccounts, "ADMINISTRATOR_REQUIRED")]
    [InlineData(true, ApplicationUserRole.Administrator, true, OperationalOperation.SendMessages, "FEATURE_NOT_LICENSED")]
    [InlineData(true, ApplicationUserRole.Operator, false, OperationalOperation.ManageWorkerService, "ADMINISTRATOR_REQUIRED")]
    public void Authorization_checks_login_licence_role_then_feature(bool authenticated, ApplicationUserRole role, bool licensed, OperationalOperation operation, string reason)
    {
        Assert.Equal(reason, Policy(authenticated, role, licensed).Authorize(operation).ReasonCode);
    }

    [Fact]
    public void Licensed_feature_allows_an_administrator_to_send()
    {
        // The same licensed administrator is refused SendMessages with an empty feature list in
        // the rows above; adding CoreMessaging is what allows it.
        Assert.True(Policy(true, ApplicationUserRole.Administrator, true, "CoreMessaging").Authorize(OperationalOperation.SendMessages).Allowed);
    }
}
