/*
 * Drives the WhatsApp connection flow over a ProviderViewModel as a set of steps (Choose, Qr,
 * Verify, Done, Unavailable) and supplies the card text and session labels a view binds to.
 * AttachAsync subscribes to the source and loads it. OpenAsync starts a journey that records the
 * provider account and endpoint, then picks a step from the session count, and Close or Detach end
 * it. Creating a first session leaves the journey unresolved until the created id is found in the
 * catalog or the creation is refused. A QR polling controller reports confirmations, and every
 * change re-raises all properties and command states through Notify.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding
{
    /// <summary>
    /// Presents provider setup in copy that is safe before connectivity or native
    /// authentication are known.
    /// </summary>
    public sealed class WhatsAppOnboardingModel : INotifyPropertyChanged
    {
        private readonly ProviderViewModel _source;
        private readonly ProviderQrPollingController _polling;
        private bool _attached;
        private bool _open;
        private bool _inline;
        private bool _creating;
        /// <summary>
        /// True while a session creation is running or its outcome couldn't be matched to the
        /// catalog. It routes the journey to Verify and blocks CanCreate.
        /// </summary>
        private bool _unresolved;
        private Guid? _createdId;
        private Guid? _chosenId;
        /// <summary>
        /// The _attempt pair holds the account and endpoint captured at creation, and the _journey
        /// pair the ones captured at open. A later mismatch means the source switched providers
        /// under the journey.
        /// </summary>
        private long? _attemptProvider;
        private long? _journeyProvider;
        private string _journeyEndpoint;
        private string _attemptEndpoint;
        private ProviderWhatsAppSession _candidate;
        private WhatsAppOnboardingStep _step;
        /// <summary>
        /// Incremented on every open and close, so an awaited refresh can tell its journey was
        /// replaced and drop its result.
        /// </summary>
        private int _viewVersion;
        public WhatsAppOnboardingModel(ProviderViewModel source, TimeSpan? probeInterval = null, TimeSpan? qrInterval = null)
        {
            _source = source;
            // Polling is allowed only while a journey is open on the Qr step and the source
            // permits mutation.
            _polling = new ProviderQrPollingController(source, () => _open && Step == WhatsAppOnboardingStep.Qr && source.CanMutate, true, probeInterval, qrInterval);
            _polling.ConnectionConfirmed += OnConnectionConfirmed;
            _polling.PropertyChanged += delegate { Notify(); };
            SelectCommand = new AsyncRelayCommand(SelectAsync, () => Step == WhatsAppOnboardingStep.Choose && Candidate != null && !Busy && source.CanMutate);
            RetryCommand = new AsyncRelayCommand(RetryAsync, () => !Busy && source.CanView);
            RefreshQrCommand = new AsyncRelayCommand(RefreshQrAsync, () => _open && Step == WhatsAppOnboardingStep.Qr && !Busy && source.CanMutate && !source.AuthenticationExpired);
        }

        public ProviderViewModel Source { get { return _source; } }
        public event PropertyChangedEventHandler PropertyChanged;

        public WhatsAppOnboardingStep Step
        {
            get { return _step; }
            // Raises a named Step event before the blanket Notify, because listeners that filter
            // on the Step name, like the connection window, would not match the null-named event.
            private set { if (_step == value) return; _step = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Step))); Notify(); }
        }

        public ProviderWhatsAppSession Candidate
        {
            get { return _candidate; }
            // No equality check, so assigning the same candidate still notifies.
            set { _candidate = value; Notify(); }
        }

        public IEnumerable<ProviderWhatsAppSession> Candidates
        {
            get { return _source.CanView ? _source.WhatsAppSessions : Enumerable.Empty<ProviderWhatsAppSession>(); }
        }

        public bool IsOpen { get { return _open; } }
        public bool IsInlineOpen { get { return _open && _inline; } }
        public string CloseAction
        {
            // Inline journeys offer Back, or EnterDashboard once Done. A closed or modal journey
            // offers Close.
            get { return IsInlineOpen ? DoneStep ? OnboardingText.EnterDashboard : OnboardingText.Back : OnboardingText.Close; }
        }
        public bool Busy { get { return _creating || _source.IsBusy; } }
        public bool CanCreate
        {
            get { return _source.CanMutate && _source.CanUseWhatsAppSessions && !_source.AuthenticationExpired && !_unresolved && !_creating; }
        }
        private bool Ready
        {
            get { return _source.CanView && _source.IsLoaded && _source.CatalogError == null && _source.CanUseWhatsAppSessions && !_source.AuthenticationExpired; }
        }
        public bool FocusOnConnection
        {
            // Example: a ready source with two sessions, one of them WORKING, gives false here, so
            // ShowManagement becomes true.
            get { return _source.CanView && (!Ready || _unresolved || !_source.WhatsAppSessions.Any(Connected)); }
        }
        public bool ShowManagement
        {
            get { return !FocusOnConnection || !Ready; }
        }
        /// <summary>
        /// A loaded source with no snapshot and no catalog error is the only viewable, idle case
        /// that blocks acting.
        /// </summary>
        public bool CanAct { get { return _source.CanView && !Busy && (_source.Snapshot != null || _source.CatalogError != null || !_source.IsLoaded); } }
        public bool ChooseStep { get { return Step == WhatsAppOnboardingStep.Choose; } }
        public bool QrStep { get { return Step == WhatsAppOnboardingStep.Qr; } }
        public bool VerifyStep { get { return Step == WhatsAppOnboardingStep.Verify; } }
        public bool DoneStep { get { return Step == WhatsAppOnboardingStep.Done; } }
        public bool UnavailableStep { get { return Step == WhatsAppOnboardingStep.Unavailable; } }
        public bool HasError { get { return !string.IsNullOrWhiteSpace(Error); } }
        public string Error
        {
            // Precedence runs sign-in message, then the source's error message, then the polling
            // status. Without view rights the result is null.
            get { return _source.CanView ? _source.AuthenticationExpired ? OnboardingText.SignInRequired : _source.ErrorMessage ?? _polling.Status : null; }
        }
        public ProviderWhatsAppSession CurrentSession
        {
            // Stays null until a session is chosen, because a null _chosenId matches no session
            // id.
            get { return Ready ? _source.WhatsAppSessions.FirstOrDefault(x => x.Id == _chosenId) : null; }
        }
        public string SessionLabel { get { return CurrentSession?.Name ?? OnboardingText.DefaultPhoneName; } }
        public string QrPlaceholder { get { return Busy ? OnboardingText.PreparingQr : OnboardingText.QrUnavailable; } }
        public string SessionPhone { get { return CurrentSession?.PhoneNumber ?? string.Empty; } }
        public string SessionIdentity { get { return CurrentSession?.Id.ToString("D") ?? string.Empty; } }
        public string ConnectionLabel { get { var session = CurrentSession; return session == null ? string.Empty : ProviderStateConverter.Connection(session.Status); } }
        public string ActivationLabel { get { return CurrentSession?.IsActive == true ? ProviderText.Enabled : ProviderText.Disabled; } }
        public string ReceptionLabel
        {
            get
            {
                var enabled = CurrentSession?.WebhookEnabled;
                // A null result covers both a missing session and an unset webhook flag, and both
                // show as Unmanaged rather than Disabled.
                if (enabled == null) return ProviderText.Unmanaged;
                return enabled.GetValueOrDefault() ? ProviderText.Enabled : ProviderText.Disabled;
            }
        }

        public string CardTitle
        {
            get
            {
                if (!_source.CanView) return OnboardingText.NoPermission;
                // The HasActiveSession == false test holds only when a snapshot exists and reports
                // no active session. A null snapshot falls through to the later checks.
                if (_source.AuthenticationExpired || _source.Snapshot?.HasActiveSession == false) return OnboardingText.SignInRequired;
                if (_source.CatalogError != null) return OnboardingText.ReadFailed;
                if (!_source.IsLoaded) return OnboardingText.Checking;
                if (_source.Snapshot == null) return OnboardingText.SetupRequired;
                if (_unresolved) return OnboardingText.VerifyTitle;
                // Reached only after permission, sign-in, read failure, loading, missing setup and
                // unresolved creation are ruled out, so the session list can be trusted here.
                return _source.WhatsAppSessions.Count == 0 ? OnboardingText.FirstTitle
                    : !_source.WhatsAppSessions.Any(Connected) ? OnboardingText.ContinueTitle
                    : OnboardingText.ConnectedTitle;
            }
        }

        public string CardDetail
        {
            get
            {
                if (!Ready) return OnboardingText.CheckHelp;
                if (_unresolved) return OnboardingText.VerifyHelp;
                return _source.WhatsAppSessions.Count == 0 ? OnboardingText.FirstHelp
                    : !_source.WhatsAppSessions.Any(Connected) ? OnboardingText.ContinueHelp
                    : OnboardingText.ConnectedHelp;
            }
        }

        public string CardAction
        {
            get
            {
                // Sign-in outranks readiness, so an expired login offers SignIn rather than Retry.
                if (_source.AuthenticationExpired || _source.Snapshot?.HasActiveSession == false) return ProviderText.SignIn;
                if (!Ready) return OnboardingText.Retry;
                if (_unresolved) return OnboardingText.VerifyAction;
                return _source.WhatsAppSessions.Count == 0 ? OnboardingText.Link : OnboardingText.Continue;
            }
        }

        public AsyncRelayCommand SelectCommand { get; }
        public AsyncRelayCommand RetryCommand { get; }
        public AsyncRelayCommand RefreshQrCommand { get; }

        public async Task AttachAsync()
        {
            // The _attached flag stops a second subscription on repeated calls. Resuming and
            // loading still run every time.
            if (!_attached) { _attached = true; _source.PropertyChanged += OnSourceChanged; }
            _source.ResumePresentation();
            await _source.EnsureLoadedAsync().ConfigureAwait(true);
            Notify();
        }

        public void Detach()
        {
            Close();
            if (_attached) _source.PropertyChanged -= OnSourceChanged;
            _attached = false;
        }

        public async Task<bool> PrepareOpenAsync()
        {
            // Returns false when no action is possible, and also after starting reauthentication
            // for an expired or inactive login.
            if (!CanAct)
                return false;
            if (_source.AuthenticationExpired || _source.Snapshot?.HasActiveSession == false)
            {
                if (_source.ReauthenticateCommand.CanExecute(null)) _source.ReauthenticateCommand.Execute(null);
                return false;
            }
            var wasReady = Ready;
            await _source.RefreshForOnboardingAsync().ConfigureAwait(true);
            // True only if the source was ready both before and after the refresh, so a journey
            // never opens on state that changed during the refresh.
            return wasReady && Ready;
        }

        public async Task OpenAsync(bool inline = false)
        {
            if (!Ready) return;
            _open = true;
            _inline = inline;
            // OnSourceChanged ends the journey if either of these recorded values later differs.
            _journeyProvider = _source.Snapshot?.ProviderAccountId;
            _journeyEndpoint = _source.Snapshot?.BaseUrl;
            _viewVersion++;

            // An unresolved creation resumes at Verify, no sessions leads to creating one, a
            // single session is shown directly, and several lead to Choose with nothing
            // preselected.
            if (_unresolved)
            {
                Step = WhatsAppOnboardingStep.Verify;
            }
            else if (_source.WhatsAppSessions.Count == 0)
            {
                Step = WhatsAppOnboardingStep.Qr;
                // The step is Qr while creating, so the view shows the QR placeholder, which reads
                // PreparingQr while Busy. When creating isn't permitted, the step drops to
                // Unavailable instead.
                if (CanCreate) await CreateAsync().ConfigureAwait(true); else Step = WhatsAppOnboardingStep.Unavailable;
            }
            else if (_source.WhatsAppSessions.Count == 1)
            {
                await ShowSessionAsync(_source.WhatsAppSessions[0].Id).ConfigureAwait(true);
            }
            else
            {
                Candidate = null;
                Step = WhatsAppOnboardingStep.Choose;
            }
            Notify();
        }

        public void Close()
        {
            _open = false;
            _inline = false;
            _viewVersion++;
            _polling.Dispose();
            _source.DismissQr();
            Notify();
        }

        private async Task CreateAsync()
        {
            // Only a first session is created. The method returns if any session already exists,
            // the journey closed, or creation isn't allowed.
            if (!_open || !CanCreate || !Ready || _source.WhatsAppSessions.Count != 0) return;
            _creating = true;
            // Marked unresolved before the call, so a failed or unmatched outcome leads to Verify
            // and does not invite a second creation.
            _unresolved = true;
            _attemptProvider = _source.Snapshot?.ProviderAccountId;
            _attemptEndpoint = _source.Snapshot?.BaseUrl;
            _createdId = null;
            Notify();
            var result = await _source.CreateSessionForOnboardingAsync(OnboardingText.DefaultPhoneName)
                .ConfigureAwait(true);
            _createdId = result.SessionId;
            _creating = false;
            // If view rights went or the account or endpoint changed during the await, the result
            // can't be trusted for this provider, so the step becomes Verify.
            if (!_source.CanView || _source.Snapshot?.ProviderAccountId != _attemptProvider || _source.Snapshot?.BaseUrl != _attemptEndpoint)
            {
                if (_open) Step = WhatsAppOnboardingStep.Verify;
            }
            else if (_createdId is { } created && _source.CatalogError == null && !_source.RequiresReadback
                && _source.WhatsAppSessions.Any(x => x.Id == created))
            {
                _unresolved = false;
                if (_open) await ShowSessionAsync(created).ConfigureAwait(true);
            }
            else if (result.State is ProviderSessionCreationState.NotIssued or ProviderSessionCreationState.Rejected)
            {
                _unresolved = false;
                if (_open) Step = WhatsAppOnboardingStep.Unavailable;
            }
            // Anything still unresolved, whatever branch ran, ends on Verify.
            if (_open && _unresolved) Step = WhatsAppOnboardingStep.Verify;
            Notify();
        }

        private Task SelectAsync()
        {
            var candidate = Candidate;
            return candidate == null ? Task.CompletedTask : ShowSessionAsync(candidate.Id);
        }

        private async Task ShowSessionAsync(Guid id)
        {
            if (!_open || !Ready) return;
            var session = _source.WhatsAppSessions.FirstOrDefault(x => x.Id == id);
            if (session == null) return;
            // Showing a listed session settles any pending creation and records the choice that
            // RefreshQrAsync and OnConnectionConfirmed compare against.
            _unresolved = false;
            _chosenId = id;
            _source.SelectedWhatsAppSession = session;
            // A session that is already connected goes straight to Done without starting polling.
            if (Connected(session)) { Step = WhatsAppOnboardingStep.Done; return; }
            Step = WhatsAppOnboardingStep.Qr;
            // Polling is attached and pointed at the selected session before the first QR load.
            _polling.Attach();
            _polling.FollowCurrentSession();
            await RefreshQrAsync().ConfigureAwait(true);
        }

        public async Task RefreshQrAsync()
        {
            // The source's selected session must still be the chosen one, so a QR load is only
            // requested for the chosen session. A busy source skips the request.
            if (!_open || Step != WhatsAppOnboardingStep.Qr || !Ready || _source.IsBusy || _source.SelectedWhatsAppSession?.Id != _chosenId) return;
            await _source.LoadQrForOnboardingAsync().ConfigureAwait(true);
            Notify();
        }

        public async Task RetryAsync()
        {
            if (!_open || Busy || !_source.CanView) return;
            // Captures the version so a close or reopen during the refresh makes this retry stop.
            var version = _viewVersion;
            await _source.RefreshForOnboardingAsync().ConfigureAwait(true);
            if (!_open || version != _viewVersion) return;
            if (!Ready) { Step = WhatsAppOnboardingStep.Unavailable; return; }

            // Example: a creation that returned no id, followed by a refresh that now lists two
            // sessions, leads to Choose. With an id, that session is shown if it is listed, and
            // Verify follows otherwise.
            if (_unresolved)
            {
                // An account or endpoint change since the creation attempt leaves the outcome
                // unknowable, so the journey stays on Verify.
                if (_attemptProvider != _source.Snapshot?.ProviderAccountId || _source.Snapshot?.BaseUrl != _attemptEndpoint) { Step = WhatsAppOnboardingStep.Verify; return; }
                if (_createdId is { } id)
                {
                    if (_source.WhatsAppSessions.Any(x => x.Id == id))
                        await ShowSessionAsync(id).ConfigureAwait(true);
                    else
                        Step = WhatsAppOnboardingStep.Verify;
                }
                else if (_source.WhatsAppSessions.Count > 0)
                {
                    Candidate = null;
                    Step = WhatsAppOnboardingStep.Choose;
                }
                else
                    Step = WhatsAppOnboardingStep.Verify;
            }
            else if (_chosenId is { } chosen && _source.WhatsAppSessions.Any(x => x.Id == chosen))
                await ShowSessionAsync(chosen).ConfigureAwait(true);
            else
                await OpenAsync(_inline).ConfigureAwait(true);
            Notify();
        }

        /// <summary>
        /// Polling-controller handler that checks the open Qr journey, the chosen id and readiness
        /// before the refresh, and the open journey, version and id after it. Only a connected
        /// chosen session reaches Done, and everything else goes to Verify.
        /// </summary>
        private async void OnConnectionConfirmed(Guid id)
        {
            if (!_open || Step != WhatsAppOnboardingStep.Qr || _chosenId != id || !Ready) return;
            var version = _viewVersion;
            await _source.RefreshForOnboardingAsync().ConfigureAwait(true);
            if (!_open || version != _viewVersion || _chosenId != id) return;
            Step = Ready && CurrentSession is ProviderWhatsAppSession session && session.Id == id && Connected(session)
                ? WhatsAppOnboardingStep.Done : WhatsAppOnboardingStep.Verify;
        }

        private static bool Connected(ProviderWhatsAppSession session)
        {
            // Status is trimmed and compared ignoring case, so " working " counts as connected.
            return string.Equals(session.Status.Trim(), "WORKING", StringComparison.OrdinalIgnoreCase)
                || string.Equals(session.Status.Trim(), "CONNECTED", StringComparison.OrdinalIgnoreCase);
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs args)
        {
            // During an open journey, losing view rights, an expired sign-in, or a switch of
            // account or endpoint stops polling and parks the step on Unavailable. A journey
            // already on Unavailable is left alone.
            if (_open && Step != WhatsAppOnboardingStep.Unavailable
                && (!_source.CanView || _source.AuthenticationExpired
                    || _source.Snapshot?.ProviderAccountId != _journeyProvider
                    || _source.Snapshot?.BaseUrl != _journeyEndpoint))
            {
                _polling.Dispose();
                Step = WhatsAppOnboardingStep.Unavailable;
                _source.DismissQr();
            }
            Notify();
        }

        private void Notify()
        {
            // A null property name tells bindings that every property changed, which suits getters
            // derived from source state. Command availability is then re-queried as well.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            SelectCommand?.RaiseCanExecuteChanged();
            RetryCommand?.RaiseCanExecuteChanged();
            RefreshQrCommand?.RaiseCanExecuteChanged();
        }
    }
}
