/*
 * Runs the first-start import from a legacy database in two user steps: Plan builds a dry-run plan
 * and report through LegacyMigrationFacade, and Apply applies that reviewed plan, while Skip
 * records a choice to continue without importing. The facade created by Plan is kept in _migration
 * and is the only thing Apply uses, so Apply does nothing until a plan has succeeded, and a failed
 * plan clears it. All three handlers go through SetBusy and LogFailure, and a successful Apply or
 * Skip closes the dialog by setting DialogResult.
 */
using System.Text;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Migration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Desktop;

public partial class FirstRunWindow : Window
{
    /// <summary>
    /// Target connection handed to each facade that Plan creates.
    /// </summary>
    private readonly string _productConnectionString;
    /// <summary>
    /// The same report path is given to CreatePlanAsync and later to ApplyReviewedPlanAsync, which
    /// ties the apply step to the plan file that was reviewed.
    /// </summary>
    private readonly string _reportPath;
    private readonly FirstRunStateStore _stateStore;
    private readonly ILogger<FirstRunWindow> _logger;
    /// <summary>
    /// Null until a plan succeeds; Apply_Click returns at once while it is null.
    /// </summary>
    private LegacyMigrationFacade? _migration;

    public FirstRunWindow(
        string productConnectionString,
        string reportPath,
        FirstRunStateStore stateStore,
        ILogger<FirstRunWindow>? logger = null)
    {
        InitializeComponent();
        _productConnectionString = productConnectionString;
        _reportPath = reportPath;
        _stateStore = stateStore;
        _logger = logger ?? NullLogger<FirstRunWindow>.Instance;
        // The legacy connection can be prefilled from CYRILIA_LEGACY_DB; an unset variable leaves
        // the box empty, and Plan then refuses to run.
        LegacyConnectionBox.Password =
            Environment.GetEnvironmentVariable("CYRILIA_LEGACY_DB") ?? string.Empty;
    }

    private async void Plan_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LegacyConnectionBox.Password))
        {
            StatusText.Text = "أدخل اتصال قاعدة البرنامج القديم أولًا.";
            return;
        }
        SetBusy(true, "جارٍ قراءة مخطط القديم وإنشاء خطة جافة...");
        try
        {
            // A new facade is built on every Plan click, so an edit to the connection box after
            // planning only takes effect by planning again.
            _migration = new LegacyMigrationFacade(
                LegacyConnectionBox.Password, _productConnectionString, "+967");
            var plan = await _migration.CreatePlanAsync(_reportPath);
            var deferred = new StringBuilder();
            // Only entries with a positive deferred row count are listed; for counts {A: 3, B: 0}
            // just A appears.
            foreach (var item in plan.DeferredRowCounts.Where(x => x.Value > 0))
                deferred.AppendLine($"• {item.Key}: {item.Value} صف محفوظ في أرشيف القديم");
            StatusText.Text = $"اكتملت الخطة الجافة.\n\n" +
                $"العناصر المخطط لها: {plan.EntityCount}\n" +
                $"التحذيرات: {plan.WarningCount}\n" +
                $"المشكلات المانعة: {plan.BlockingIssueCount}\n" +
                $"بصمة الخطة: {plan.PlanSha256}\n" +
                $"ملف المراجعة: {plan.ReportPath}\n\n" + deferred;
            // Apply is enabled only for a plan with zero blocking issues, and the later
            // SetBusy(false) leaves this value in place.
            ApplyButton.IsEnabled = plan.BlockingIssueCount == 0;
        }
        catch (Exception exception)
        {
            // Clearing the facade keeps Apply_Click from using a facade left over from an earlier
            // attempt.
            _migration = null;
            ApplyButton.IsEnabled = false;
            StatusText.Text =
                "فشل إنشاء الخطة دون تغيير Product DB. تم تسجيل التفاصيل الفنية.";
            LogFailure(exception, "CreateFirstRunPlan");
        }
        finally { SetBusy(false, null); }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_migration is null) return;
        SetBusy(true, "جارٍ الترحيل داخل معاملة واحدة قابلة للتراجع...");
        try
        {
            var result = await _migration.ApplyReviewedPlanAsync(_reportPath);
            StatusText.Text =
                $"اكتمل الترحيل بنجاح.\n\n" +
                $"رقم العملية: {result.MigrationRunId}\n" +
                $"أُضيف أو حُدّث: {result.InsertedOrUpdated}\n" +
                $"دون تغيير: {result.Unchanged}\n" +
                $"تحذيرات: {result.WarningCount}";
            // Setting DialogResult on a window shown with ShowDialog closes it with a true result.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            // ApplyButton stays disabled after this failure, because SetBusy(true) turned it off
            // and SetBusy(false) never turns it back on, so another attempt needs a new Plan
            // first.
            StatusText.Text =
                "فشل الترحيل وتم التراجع عن المعاملة. تم تسجيل التفاصيل الفنية.";
            LogFailure(exception, "ApplyFirstRunPlan");
        }
        finally { SetBusy(false, null); }
    }

    private async void Skip_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "جارٍ حفظ اختيار المتابعة دون استيراد...");
        try
        {
            await _stateStore.MarkSkippedAsync();
            DialogResult = true;
        }
        catch (Exception exception)
        {
            StatusText.Text =
                "تعذر حفظ الاختيار. تم تسجيل التفاصيل الفنية.";
            LogFailure(exception, "SkipFirstRunImport");
        }
        finally { SetBusy(false, null); }
    }

    private void SetBusy(bool busy, string? message)
    {
        PlanButton.IsEnabled = !busy;
        // Apply is only ever disabled here, never re-enabled, so each handler decides its final
        // state.
        if (busy) ApplyButton.IsEnabled = false;
        LegacyConnectionBox.IsEnabled = !busy;
        // A null message keeps the status text the handler has just written.
        if (!string.IsNullOrWhiteSpace(message)) StatusText.Text = message;
    }

    private void LogFailure(Exception exception, string operation)
    {
        // Only the operation name and exception type go into the message template; the exception
        // itself is passed as its own argument.
        _logger.LogError(
            DesktopLogEvents.OperationFailed,
            exception,
            "Desktop first-run operation failed. DesktopOperation={DesktopOperation} FailureType={FailureType}",
            operation,
            exception.GetType().Name);
    }
}
