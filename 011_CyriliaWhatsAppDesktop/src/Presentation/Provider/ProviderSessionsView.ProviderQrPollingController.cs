/*
 * Polls a connection probe while a QR code is shown, in a manual or an automatic mode. Attach
 * subscribes to the view model's QR display requests and property changes, and each request starts
 * a cancellable loop that waits, probes and reacts to a confirmed connection. In manual mode the
 * loop runs the refresh command or posts a confirmation status. In automatic mode it stops and
 * raises ConnectionConfirmed, and it also reloads the QR on a timer. Model changes that end
 * viewing, expire authentication, or replace the QR image or selected session end the loop through
 * Stop. Dispose unsubscribes and stops.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public sealed class ProviderQrPollingController : INotifyPropertyChanged, IDisposable
{
    private readonly ViewModels.ProviderViewModel _model;
    private readonly Func<bool> _canRefresh;
    /// <summary>
    /// Non-null only while a loop runs; OnChanged treats it as the running flag, and its token
    /// cancels the loop.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// QR image the manual loop started with; OnChanged stops the loop once the model shows a
    /// different one.
    /// </summary>
    private ImageSource? _image;
    /// <summary>
    /// Keeps Attach from subscribing twice and Dispose from unsubscribing twice.
    /// </summary>
    private bool _attached;

    private readonly bool _automaticQr;
    private readonly TimeSpan _probeInterval;
    private readonly TimeSpan _qrInterval;
    /// <summary>
    /// Session the automatic loop follows; a different selection stops it.
    /// </summary>
    private Guid? _sessionId;
    /// <summary>
    /// Latest probe, replaced even while a loop runs, so the running loop uses the newest probe on
    /// its next pass.
    /// </summary>
    private Func<CancellationToken, Task<bool>>? _probe;

    public ProviderQrPollingController(
        ViewModels.ProviderViewModel model,
        Func<bool> canRefresh,
        bool automaticQr = false,
        TimeSpan? probeInterval = null,
        TimeSpan? qrInterval = null)
    {
        _model = model;
        _canRefresh = canRefresh;
        _automaticQr = automaticQr;
        // With the defaults, the automatic loop probes every 2 seconds and reloads the QR every 20
        // seconds.
        _probeInterval = probeInterval ?? TimeSpan.FromSeconds(2);
        _qrInterval = qrInterval ?? TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Raised only by the automatic loop, after Stop, with the id of the followed session.
    /// </summary>
    public event Action<Guid>? ConnectionConfirmed;

    public string? Status { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        _model.QrDisplayRequested += OnQr;
        _model.PropertyChanged += OnChanged;
    }

    public void Dispose()
    {
        if (_attached)
        {
            _model.QrDisplayRequested -= OnQr;
            _model.PropertyChanged -= OnChanged;
            _attached = false;
        }
        Stop();
    }

    /// <summary>
    /// Clears all run state, including Status; a null property name tells bindings that every
    /// property may have changed.
    /// </summary>
    private void Stop()
    {
        _run?.Cancel();
        _run?.Dispose();
        _run = null;
        _image = null;
        _sessionId = null;
        _probe = null;
        Status = null;
        PropertyChanged?.Invoke(this, new(null));
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (_run is not null &&
            (!_model.CanView ||
             _model.AuthenticationExpired ||
             (_automaticQr
                 ? _model.SelectedWhatsAppSession?.Id != _sessionId
                 : _model.QrImage != _image)))
        {
            Stop();
        }
    }

    /// <summary>
    /// In manual mode, Stop runs first, so a new QR request replaces any running loop.
    /// </summary>
    private async void OnQr(object? sender, ViewModels.ProviderQrDisplayEventArgs args)
    {
        if (_automaticQr)
        {
            await FollowAutomaticallyAsync(args.ConnectionProbe).ConfigureAwait(true);
            return;
        }

        Stop();
        _image = args.Image;
        _run = new CancellationTokenSource();
        var token = _run.Token;
        bool connected = false;
        try
        {
            while (
                !token.IsCancellationRequested &&
                _model.CanView &&
                _model.QrImage == args.Image)
            {
                // This loop waits a fixed two seconds; _probeInterval applies only to the
                // automatic loop.
                await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(true);
                // Continue goes back to the while test, which ends the loop if the QR image
                // changed or viewing ended.
                if (_model.IsBusy || !_model.CanView || _model.QrImage != args.Image) continue;
                try
                {
                    // Once true, connected stays true, and the short-circuit skips every later
                    // probe call.
                    connected = connected || await args.ConnectionProbe(token).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // Failures that arrive after cancellation or a QR change are dropped without a
                    // status.
                    if (token.IsCancellationRequested || !_model.CanView || _model.QrImage != args.Image)
                        return;
                    Status = ViewModels.DesktopUiFailureReporter.Capture(
                        Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance,
                        ex,
                        "Provider.InlineQrProbe",
                        "QR_CONNECTION_PROBE_FAILED",
                        ProviderText.ConnectionCheckFailed,
                        ProviderText.ReadbackRequired).DisplayText;
                    PropertyChanged?.Invoke(this, new(null));
                }
                if (connected &&
                    !token.IsCancellationRequested &&
                    _model.QrImage == args.Image)
                {
                    // If refreshing is allowed, the refresh command runs and the loop ends.
                    // Otherwise the confirmation status is posted and polling continues without
                    // probing again.
                    if (_canRefresh() && _model.RefreshCommand.CanExecute(null))
                    {
                        _model.RefreshCommand.Execute(null);
                        return;
                    }
                    Status = ProviderText.ConnectionConfirmed;
                    PropertyChanged?.Invoke(this, new(null));
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Acts only in automatic mode while attached; a null probe from the model means there is
    /// nothing to follow.
    /// </summary>
    public async void FollowCurrentSession()
    {
        if (!_automaticQr || !_attached) return;
        var probe = _model.CaptureConnectionProbe();
        if (probe is not null)
            await FollowAutomaticallyAsync(probe).ConfigureAwait(true);
    }

    private async Task FollowAutomaticallyAsync(
        Func<CancellationToken, Task<bool>> connectionProbe)
    {
        _probe = connectionProbe;
        // The probe is stored before this check, so a call during a running loop only swaps the
        // probe.
        if (_run is not null) return;

        _sessionId = _model.SelectedWhatsAppSession?.Id;
        // With no selected session, no loop starts and _run stays null.
        if (_sessionId is not { } sessionId) return;
        _run = new CancellationTokenSource();
        var token = _run.Token;
        // With defaults, the first reload happens on the first pass at or after 20 seconds, which
        // is about the tenth probe.
        var qrDue = DateTime.UtcNow + _qrInterval;
        try
        {
            while (
                !token.IsCancellationRequested &&
                _model.CanView &&
                !_model.AuthenticationExpired &&
                _model.SelectedWhatsAppSession?.Id == sessionId)
            {
                await Task.Delay(_probeInterval, token).ConfigureAwait(true);
                if (token.IsCancellationRequested || _model.IsBusy) continue;

                try
                {
                    var probe = _probe;
                    // A missing probe counts as not connected.
                    bool connected = probe is not null && await probe(token).ConfigureAwait(true);
                    if (connected &&
                        !token.IsCancellationRequested &&
                        _model.CanView &&
                        !_model.AuthenticationExpired &&
                        _model.SelectedWhatsAppSession?.Id == sessionId)
                    {
                        // Stop runs before the event, so handlers see a stopped controller and can
                        // start a new follow.
                        Stop();
                        ConnectionConfirmed?.Invoke(sessionId);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested) return;
                    Status = ViewModels.DesktopUiFailureReporter.Capture(
                        Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance,
                        ex,
                        "Provider.OnboardingQrProbe",
                        "QR_CONNECTION_PROBE_FAILED",
                        ProviderText.ConnectionCheckFailed,
                        ProviderText.ReadbackRequired).DisplayText;
                    PropertyChanged?.Invoke(this, new(null));
                }

                // The model is checked again after the awaited probe, since it may have changed
                // during the await.
                if (token.IsCancellationRequested ||
                    !_model.CanView ||
                    _model.AuthenticationExpired ||
                    _model.SelectedWhatsAppSession?.Id != sessionId)
                    return;

                // If _canRefresh is false, the reload stays due and happens on the first pass
                // where it becomes true. qrDue is reset before awaiting, so the next interval
                // counts from the start of this reload.
                if (DateTime.UtcNow >= qrDue && _canRefresh())
                {
                    qrDue = DateTime.UtcNow + _qrInterval;
                    await _model.LoadQrForOnboardingAsync().ConfigureAwait(true);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
