/*
 * Wraps the composer state of a MessagesViewModel in a two-step flow: first review, then confirm.
 * Review copies the current draft into display rows and stores a JSON signature of the inputs that
 * define the draft. Confirm stays enabled only while a fresh signature still matches the stored
 * one, or while the source has a pending action to retry. Changes from the source view model, from
 * every template field and child collection, and from the send and navigation commands all lead to
 * OnSourceChanged or Notify. Those methods drop a stale review, take up a new composer result and
 * refresh every binding and command state. The constructor subscribes to these events and Dispose
 * removes the subscriptions, so the model must be disposed when its view goes away.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using ApplicationShellSection = Cyrilia.WhatsApp.Desktop.ViewModels.ShellSection;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Composition
{
    public sealed class MessageComposePresentationModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Every field and child collection that WireFields subscribed to, kept so the
        /// subscriptions can be removed on rewiring and in Dispose.
        /// </summary>
        private readonly System.Collections.Generic.List<INotifyPropertyChanged> _fields = new();
        private readonly System.Collections.Generic.List<INotifyCollectionChanged> _collections = new();
        private readonly System.Windows.Input.ICommand? _navigation;
        /// <summary>
        /// JSON signature of the draft taken by the last successful Review; null means there is no
        /// current review.
        /// </summary>
        private string? _reviewSignature;
        private string? _error;
        /// <summary>
        /// The last LastComposerResult instance already observed, compared by reference so each new
        /// result is taken up only once.
        /// </summary>
        private EnqueueManualCampaignResult? _seenResult;
        /// <summary>
        /// The result being shown; cleared by NewDraftCommand or when access to the composer is
        /// lost.
        /// </summary>
        private EnqueueManualCampaignResult? _result;
        private bool _disposed;

        public MessagesViewModel Source { get; }
        public ObservableCollection<ComposeReviewRow> Rows { get; } = new();
        public ObservableCollection<ComposeReviewRow> TechnicalRows { get; } = new();
        public ObservableCollection<ComposeReviewRow> Inputs { get; } = new();
        public RelayCommand ReviewCommand { get; }
        public RelayCommand ConfirmCommand { get; }
        public RelayCommand EditCommand { get; }
        public RelayCommand NewDraftCommand { get; }
        public RelayCommand OutboxCommand { get; }

        public MessageComposePresentationModel(
            MessagesViewModel source,
            System.Windows.Input.ICommand? navigation = null)
        {
            Source = source;
            _navigation = navigation;
            // Seeding this with the result that already exists means a result from before the
            // window opened is not shown as this window's outcome.
            _seenResult = source.LastComposerResult;
            ReviewCommand = new RelayCommand(_ => Review(), _ => CanReview);
            // Confirm delegates to the source's send command; the outcome comes back through
            // PropertyChanged as a new LastComposerResult.
            ConfirmCommand = new RelayCommand(_ => Source.ComposerSendCommand.Execute(null), _ => CanConfirm);
            EditCommand = new RelayCommand(_ => InvalidateReview(), _ => Source.CanEditComposer && CanAccess);
            NewDraftCommand = new RelayCommand(_ =>
            {
                _result = null;
                InvalidateReview();
            }, _ => HasResult && Source.CanEditComposer && CanAccess);
            OutboxCommand = new RelayCommand(_ =>
            {
                _navigation?.Execute(ApplicationShellSection.Messages.ToString());
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }, _ => !Source.ComposerBusy && _navigation?.CanExecute(ApplicationShellSection.Messages.ToString()) == true);
            Source.PropertyChanged += OnSourceChanged;
            // Only the top-level Fields collection is watched here; nested fields and their
            // children are subscribed by WireFields.
            if (Source.TemplateSend is not null)
                Source.TemplateSend.Fields.CollectionChanged += OnFieldsChanged;
            Source.ComposerSendCommand.CanExecuteChanged += OnCommandChanged;
            if (_navigation is not null)
                _navigation.CanExecuteChanged += OnCommandChanged;
            WireFields();
            // With a pending action already present, the review is built at once so the Retry
            // confirmation works as soon as the window opens.
            if (Source.HasPendingComposerAction && CanAccess)
                Review();
        }

        public bool CanAccess => Source.CanAccessComposer;
        public bool CanEdit => CanAccess && Source.CanEditComposer && !HasResult;
        public bool HasReview => CanAccess && _reviewSignature is not null;
        public bool HasResult => CanAccess && _result is not null;
        public bool ShowReviewHint => !HasReview && !HasResult;
        public bool CanReview => CanEdit && Source.HasDurableComposerQueue && Source.ComposerSendCommand.CanExecute(null);
        /// <summary>
        /// True with a pending action, or when a signature recomputed now equals the one from
        /// Review; for example, changing ManualText after review changes the signature and disables
        /// confirm.
        /// </summary>
        public bool CanConfirm => CanAccess && Source.HasDurableComposerQueue && !HasResult
            && Source.ComposerSendCommand.CanExecute(null)
            && (Source.HasPendingComposerAction || (_reviewSignature is not null && _reviewSignature == Signature()));
        public string Title => Source.IsTemplateMode ? ComposeText.FinancialTitle : ComposeText.PlainTitle;
        public string ReviewNotice => Source.IsTemplateMode ? ComposeText.InputNotice : ComposeText.PlainNotice;
        public string Phase => HasResult ? ComposeText.QueuedPhase : HasReview ? ComposeText.ReviewPhase : ComposeText.EditPhase;
        public string ConfirmLabel => Source.HasPendingComposerAction ? ComposeText.Retry : ComposeText.Queue;
        /// <summary>
        /// A local error from a failed Review takes precedence over the source's composer error,
        /// and both are hidden without access.
        /// </summary>
        public string? Error => CanAccess ? _error ?? Source.ComposerError : null;
        public string? Hint => Source.HasDurableComposerQueue ? Source.ComposerHint : ComposeText.QueueUnavailable;
        public string? Result => HasResult
            ? string.Format(ComposeText.Result, _result!.InsertedMessages,
                _result.OutboundCampaignId, _result.WasReplay ? ComposeText.Replay : "")
            : null;
        public bool HasError => !string.IsNullOrEmpty(Error);
        public bool CanAbandon => Source.AbandonComposerCommand.CanExecute(null);
        public event EventHandler? CloseRequested;
        public event PropertyChangedEventHandler? PropertyChanged;

        public void Review()
        {
            // Review also runs without CanReview when there is access and a pending action, so a
            // retry can be reviewed even if editing is blocked.
            if (!CanReview && !(CanAccess && Source.HasPendingComposerAction)) return;
            Rows.Clear();
            TechnicalRows.Clear();
            Inputs.Clear();
            _error = null;
            try
            {
                Add(ComposeText.Recipient, string.Join("\n", Source.ComposerTargets.Select(x => x.RecipientAddress)));
                Add(ComposeText.Session, Source.SelectedManualSession?.Name ?? "");
                TechnicalRows.Add(new ComposeReviewRow(
                    ComposeText.SessionIdentity, Source.SelectedManualSession?.Id.ToString("D") ?? ""));
                if (Source.IsTemplateMode)
                {
                    // Prefers the pending delivery and otherwise builds one; if building throws,
                    // the catch below turns it into the PrepareFirst error.
                    var d = Source.TemplateSend.PendingDelivery ?? Source.TemplateSend.BuildPreparedDelivery();
                    var account = Source.TemplateSend.AccountData;
                    Add(ComposeText.Account, account?.Prepared?.AccountName ?? ComposeText.GenericInputs);
                    if (account?.Prepared is { } stamp)
                    {
                        TechnicalRows.Add(new ComposeReviewRow(
                            ComposeText.AccountIdentity, stamp.NotificationAccountId.ToString()));
                        Add(ComposeText.Summary, stamp.Summary);
                        Add(ComposeText.RowCount, stamp.RowCount.ToString());
                        // The start date appears only when the account needs it; the end date is
                        // replaced by the selected operation's business date and transfer id when
                        // a reference is needed.
                        if (account.NeedsStart)
                            Add(ComposeText.From, account.PeriodStart?.ToString("yyyy-MM-dd") ?? "—");
                        if (!account.NeedsReference)
                            Add(ComposeText.To, account.PeriodEnd?.ToString("yyyy-MM-dd") ?? "—");
                        if (account.NeedsReference)
                        {
                            Add(ComposeText.Date, account.SelectedOperation?.BusinessDate.ToString("yyyy-MM-dd") ?? "—");
                            TechnicalRows.Add(new ComposeReviewRow(
                                ComposeText.OperationIdentity,
                                account.SelectedOperation?.TransferId.ToString() ?? "—"));
                        }
                    }
                    Add(ComposeText.Template, d.TemplateName);
                    TechnicalRows.Add(new ComposeReviewRow(ComposeText.TemplateIdentity, d.TemplateId.ToString("D")));
                    TechnicalRows.Add(new ComposeReviewRow(ComposeText.RevisionIdentity, d.RevisionId.ToString("D")));
                    Add(ComposeText.Revision, d.RevisionNumber.ToString());
                    Add(ComposeText.Output, d.Output.ToString());
                    TechnicalRows.Add(new ComposeReviewRow(ComposeText.BindingVersion, d.BindingVersion));
                    // Parsing or EnumerateObject throws if the JSON is not an object, and the
                    // catch handles that; string values appear unquoted, so "abc" shows as abc,
                    // while other kinds keep their raw text, so 42 shows as 42.
                    using var variables = JsonDocument.Parse(d.VariablesJson);
                    foreach (var variable in variables.RootElement.EnumerateObject())
                        Inputs.Add(new ComposeReviewRow(variable.Name,
                            variable.Value.ValueKind != JsonValueKind.String
                                ? variable.Value.GetRawText() : variable.Value.GetString() ?? ""));
                }
                else
                {
                    Add(ComposeText.MessageText, Source.ManualText.Trim());
                    // A vCard send replaces the file row with the contact name, number and welcome
                    // rows.
                    if (!Source.ManualSendAsVCard) Add(ComposeText.File, Source.ManualAttachmentLabel);
                    if (Source.ManualSendAsVCard)
                    {
                        Add(ComposeText.ContactName, Source.ManualVCardName);
                        Add(ComposeText.ContactNumber, Source.ManualVCardNumber);
                        Add(ComposeText.Welcome, Source.ManualVCardWelcome);
                    }
                    Add(ComposeText.Sticker, Source.ComposerAttachmentKind == ManualAttachmentKind.Sticker
                        ? ComposeText.Yes : ComposeText.No);
                }
                // The signature is taken only after every row is built, so it describes exactly
                // the draft that was displayed.
                _reviewSignature = Signature();
            }
            catch (Exception)
            {
                // A failure leaves no partial rows and no review, so confirm stays off until a
                // review succeeds.
                Rows.Clear(); TechnicalRows.Clear(); Inputs.Clear();
                _reviewSignature = null;
                _error = ComposeText.PrepareFirst;
            }
            Notify();
        }

        private void Add(string label, string value) => Rows.Add(new ComposeReviewRow(label, value));
        /// <summary>
        /// Serializes every input that defines the draft into one string, so a plain string
        /// comparison detects any edit; it returns the fixed "invalid" when the template delivery
        /// cannot be built.
        /// </summary>
        private string Signature()
        {
            PreparedTemplateDelivery? delivery = null;
            if (Source.IsTemplateMode)
            {
                try { delivery = Source.TemplateSend.PendingDelivery ?? Source.TemplateSend.BuildPreparedDelivery(); }
                catch (Exception) { return "invalid"; }
            }
            // The whole prepared delivery is included, so any template change that alters it also
            // changes the signature; template members are null-guarded for plain mode.
            return JsonSerializer.Serialize(new
            {
                Source.IsTemplateMode, SessionId = Source.SelectedManualSession?.Id,
                Source.ManualRecipient, Source.ManualIsGroup, Source.ManualText,
                Source.ManualAttachmentLabel, Source.ManualAttachmentVersion,
                Source.ManualSendAsSticker, Source.ManualSendAsVCard,
                Source.ManualVCardName, Source.ManualVCardNumber, Source.ManualVCardWelcome,
                Delivery = delivery,
                AccountId = Source.TemplateSend?.AccountData?.Prepared?.NotificationAccountId,
                OperationId = Source.TemplateSend?.AccountData?.SelectedOperation?.TransferId,
                From = Source.TemplateSend?.AccountData?.PeriodStart,
                To = Source.TemplateSend?.AccountData?.PeriodEnd
            });
        }
        /// <summary>
        /// Central handler for changes to the source and to the template fields; losing access
        /// clears both the result and the review.
        /// </summary>
        private void OnSourceChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (!CanAccess) { _result = null; InvalidateReview(); return; }
            // A result instance seen before is ignored, so once NewDraftCommand clears _result the
            // same result does not come back.
            if (Source.LastComposerResult is { } result && !ReferenceEquals(result, _seenResult))
                { _seenResult = result; _result = result; }
            // While no result is shown, any edit that changes the signature drops the review rows.
            if (!HasResult && _reviewSignature is not null && _reviewSignature != Signature())
            {
                _reviewSignature = null;
                Rows.Clear(); TechnicalRows.Clear(); Inputs.Clear();
            }
            Notify();
        }
        private void InvalidateReview()
        { _reviewSignature = null; _error = null; Rows.Clear(); TechnicalRows.Clear(); Inputs.Clear(); Notify(); }
        private void OnCommandChanged(object? sender, EventArgs? args) => Notify();
        /// <summary>
        /// The structure of the field tree changed, so the whole tree is subscribed again before
        /// the change is handled like a property change.
        /// </summary>
        private void OnFieldsChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            WireFields();
            OnSourceChanged(sender, new(null));
        }

        /// <summary>
        /// Removes every earlier subscription first so repeated calls never subscribe twice, then
        /// walks Fields recursively and watches each field and its Children collection.
        /// </summary>
        private void WireFields()
        {
            foreach (var field in _fields) field.PropertyChanged -= OnSourceChanged;
            foreach (var collection in _collections) collection.CollectionChanged -= OnFieldsChanged;
            _fields.Clear(); _collections.Clear();
            void Watch(TemplateInputField field)
            {
                _fields.Add(field); field.PropertyChanged += OnSourceChanged;
                _collections.Add(field.Children); field.Children.CollectionChanged += OnFieldsChanged;
                foreach (var child in field.Children) Watch(child);
            }
            foreach (var field in Source.TemplateSend?.Fields ?? []) Watch(field);
        }

        private void Notify()
        {
            // A null property name tells bindings that all properties changed, which suits the
            // many computed getters here.
            PropertyChanged?.Invoke(this, new(null));
            ReviewCommand.RaiseCanExecuteChanged(); ConfirmCommand.RaiseCanExecuteChanged();
            EditCommand.RaiseCanExecuteChanged(); NewDraftCommand.RaiseCanExecuteChanged();
            OutboxCommand.RaiseCanExecuteChanged();
        }
        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed) return; _disposed = true;
            Source.PropertyChanged -= OnSourceChanged;
            Source.ComposerSendCommand.CanExecuteChanged -= OnCommandChanged;
            if (Source.TemplateSend is not null) Source.TemplateSend.Fields.CollectionChanged -= OnFieldsChanged;
            if (_navigation is not null) _navigation.CanExecuteChanged -= OnCommandChanged;
            foreach (var field in _fields) field.PropertyChanged -= OnSourceChanged;
            foreach (var collection in _collections) collection.CollectionChanged -= OnFieldsChanged;
        }
    }
}
