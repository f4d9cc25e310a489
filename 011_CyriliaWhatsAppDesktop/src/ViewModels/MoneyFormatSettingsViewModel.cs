/*
 * Edits the money display format through an immutable draft that is replaced on every property
 * set, validated on demand and previewed with fixed sample amounts. RefreshAsync and SaveAsync
 * share an IsBusy guard. A successful load stores the draft, the row version and a current flag,
 * and also publishes the options to MoneyDisplaySettings.Current. Saving needs that flag, passes
 * the row version back to the store and reloads afterwards, so a refresh must succeed before the
 * first save can be enabled.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// British English: MoneyFormatSettingsViewModel handles money format settings view model.
/// العربية: يدير واجهة تنسيق المبالغ مع التحقق وحفظ الإصدار.
/// </summary>
public sealed class MoneyFormatSettingsViewModel : INotifyPropertyChanged
{
    private readonly IMoneyFormatSettingsStore _store;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly string _operatorName;
    private readonly ILogger<MoneyFormatSettingsViewModel> _logger;
    private MoneyFormatOptions _draft = MoneyFormatOptions.Default;
    /// <summary>
    /// Row version from the last successful read. It is only set together with _current, which is
    /// why SaveAsync can pass it with the null-forgiving operator.
    /// </summary>
    private byte[]? _rowVersion;
    private bool _isBusy;
    /// <summary>
    /// True only after LoadCoreAsync completes. It is cleared at the start of every load or save
    /// and on any failure, so a failed or rejected save needs a refresh before another save.
    /// </summary>
    private bool _current;
    private string? _errorMessage;
    private string? _notice;

    public MoneyFormatSettingsViewModel(IMoneyFormatSettingsStore store, IOperationalAuthorizationPolicy authorization, string operatorName, ILogger<MoneyFormatSettingsViewModel>? logger = null)
    {
        _store = store;
        _authorization = authorization;
        _operatorName = operatorName;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<MoneyFormatSettingsViewModel>.Instance;
        // Both commands pass default tokens, so operations started from the UI are never
        // cancelled. Each can-execute lambda is re-evaluated when IsBusy or the draft changes.
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(default), () => !IsBusy);
        // Save is enabled only when idle, loaded and valid. The authorization policy and
        // ManageTemplates are also handed to the command, with a denial handler that sets the same
        // text SaveAsync uses.
        SaveCommand = new AsyncRelayCommand(() => SaveAsync(default), () => !IsBusy && _current && ValidationMessage is null, authorization, OperationalOperation.ManageTemplates, _ => ErrorMessage = "لا تملك صلاحية تعديل تنسيق المبالغ.");
    }

    public IReadOnlyList<KeyValuePair<string, string>> DecimalSeparators { get; } = [new(".", "نقطة (.)"), new(",", "فاصلة (,)")];
    public IReadOnlyList<KeyValuePair<string, string>> GroupSeparators { get; } = [new(",", "فاصلة (,)"), new(".", "نقطة (.)"), new(" ", "مسافة"), new("", "بدون فاصل")];
    /// <summary>
    /// Range(0, 9) yields 0 through 8, which matches the 0–8 range named in the validation message.
    /// </summary>
    public IReadOnlyList<int> DigitChoices { get; } = [.. Enumerable.Range(0, 9)];
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public bool CanEdit => !IsBusy;

    public string DecimalSeparator
    {
        get => _draft.DecimalSeparator;
        set
        {
            // The draft record is replaced through a with-expression rather than mutated. Every
            // draft setter below follows this pattern and calls DraftChanged even when the value
            // is unchanged.
            _draft = _draft with { DecimalSeparator = value };
            DraftChanged();
        }
    }

    public string GroupSeparator
    {
        get => _draft.GroupSeparator;
        set
        {
            _draft = _draft with { GroupSeparator = value };
            DraftChanged();
        }
    }

    public int DecimalDigits
    {
        get => _draft.DecimalDigits;
        set
        {
            _draft = _draft with { DecimalDigits = value };
            DraftChanged();
        }
    }

    public int ExchangeRateDigits
    {
        get => _draft.ExchangeRateDigits;
        set
        {
            _draft = _draft with { ExchangeRateDigits = value };
            DraftChanged();
        }
    }

    public bool TrimTrailingZeros
    {
        get => _draft.TrimTrailingZeros;
        set
        {
            _draft = _draft with { TrimTrailingZeros = value };
            DraftChanged();
        }
    }

    public string? ValidationMessage
    {
        get
        {
            try
            {
                // Only ArgumentException is turned into a message; any other exception escapes
                // this getter. The result is recomputed on each read, including once inside each
                // preview.
                _draft.Validate();
                return null;
            }
            catch (ArgumentException)
            {
                return "اختر فاصلين مختلفين، وعدد منازل عشرية من 0 إلى 8.";
            }
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling setter's name. A DecimalSeparator change therefore
    /// raises that property plus the validation message and all three previews.
    /// </summary>
    private void DraftChanged([CallerMemberName] string? propertyName = null)
    {
        // Clears the last save notice so it does not describe a draft that has since been edited.
        Notice = null;
        Notify(propertyName);
        Notify(nameof(ValidationMessage));
        Notify(nameof(AmountPreview));
        Notify(nameof(SmallAmountPreview));
        Notify(nameof(RatePreview));
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// While the draft is invalid, each preview shows a dash, so the formatter only receives
    /// options that passed Validate.
    /// </summary>
    public string AmountPreview => ValidationMessage is null ? MoneyTextFormatter.Format(197629.8293M, _draft) : "—";
    public string SmallAmountPreview => ValidationMessage is null ? MoneyTextFormatter.Format(0.004M, _draft) : "—";
    public string RatePreview => ValidationMessage is null ? MoneyTextFormatter.FormatRate(1234.567891M, _draft) : "—";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _isBusy = value;
            Notify();
            Notify(nameof(CanEdit));
            RefreshCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set { _errorMessage = value; Notify(); }
    }

    public string? Notice
    {
        get => _notice;
        private set { _notice = value; Notify(); }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        Notice = null;
        // Clearing this before loading keeps Save disabled until the new snapshot is fully
        // applied.
        _current = false;
        try
        {
            await LoadCoreAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = "أُلغي تحميل إعدادات التنسيق. أعد التحميل قبل الحفظ.";
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Authorization is checked before the busy and state guards, so a denied user sees the
        // message even when the call would otherwise be ignored.
        if (!_authorization.Authorize(OperationalOperation.ManageTemplates).Allowed)
        {
            ErrorMessage = "لا تملك صلاحية تعديل تنسيق المبالغ.";
            return;
        }

        if (IsBusy || !_current || ValidationMessage is not null)
        {
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        Notice = null;
        _current = false;
        try
        {
            var saved = await _store.SaveAsync(_draft, _rowVersion!, _operatorName, cancellationToken).ConfigureAwait(true);
            // A false result is treated as the stored settings having changed since the last read.
            // _current stays false, which forces a refresh.
            if (!saved)
            {
                ErrorMessage = "تغيّرت الإعدادات من نافذة أخرى. أعد تحميل الإعدادات ثم راجع التعديل واحفظه.";
                return;
            }
            // Reloading fetches the new row version and republishes the saved options. The success
            // notice is set only if this reload completes.
            await LoadCoreAsync(cancellationToken).ConfigureAwait(true);
            Notice = "تم حفظ التنسيق للرسائل الجديدة. لا تتغير الرسائل المجهّزة سابقًا.";
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = "أُلغيت العملية. أعد تحميل الإعدادات للتحقق من النتيجة قبل الحفظ مجددًا.";
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadCoreAsync(CancellationToken cancellationToken)
    {
        var snapshot = await _store.ReadAsync(cancellationToken).ConfigureAwait(true);
        // Cancellation is checked again after the read, so a snapshot that arrives after
        // cancellation is not applied.
        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs before any assignment, so an invalid stored snapshot throws and leaves
        // the draft, the row version and the shared settings unchanged.
        snapshot.Options.Validate();
        MoneyDisplaySettings.Current.Options = snapshot.Options;
        _draft = snapshot.Options;
        _rowVersion = snapshot.RowVersion;
        _current = true;
        // An empty property name signals that every property changed, so all bound fields and
        // previews refresh at once.
        Notify(string.Empty);
    }

    private void ReportFailure(Exception exception)
    {
        _current = false;
        // Capture receives a new exception that carries only the original exception's type name,
        // not its message, along with fixed source and code strings. Its DisplayText becomes the
        // error.
        ErrorMessage = DesktopUiFailureReporter.Capture(_logger, new InvalidOperationException("Money formatting operation failed (" + exception.GetType().Name + ")."), "MoneyFormatSettings", "MONEY_FORMAT_SETTINGS_UNAVAILABLE", "تعذر إكمال العملية أو التأكد من نتيجتها.", "أعد تحميل إعدادات التنسيق للتحقق من الحالة قبل الحفظ مجددًا.").DisplayText;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
