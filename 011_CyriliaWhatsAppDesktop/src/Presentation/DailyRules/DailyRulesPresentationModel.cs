/*
 * Wraps a daily entry rules view model and exposes derived, display-ready values: empty-state
 * flags, scope and title labels, a formatted context identity, and whether the editor draft
 * differs from the selected saved rule. The constructor subscribes to the wrapped model's change
 * events and re-raises each change as a single all-properties notification, so bindings re-read
 * every derived value. Dispose must be called to remove that subscription, since the model's event
 * otherwise keeps this wrapper alive.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyrilia.WhatsApp.Desktop.Presentation.DailyRules;

public sealed class DailyRulesPresentationModel : INotifyPropertyChanged, System.IDisposable
{
    public DailyRulesPresentationModel(DailyEntryRulesViewModel model)
    {
        Model = model;
        Model.PropertyChanged += OnModelChanged;
    }

    public DailyEntryRulesViewModel Model { get; }
    /// <summary>
    /// Both empty flags stay false until the model reports it is loaded, so an empty list before
    /// loading is not shown as an empty state.
    /// </summary>
    public bool RulesEmpty => Model.IsLoaded && Model.Rules.Count == 0;
    public bool OperationsEmpty => Model.IsLoaded && Model.Operations.Count == 0;
    public string ScopeLabel => Model.Context?.GroupLinkId is null
        ? DailyRulesText.AccountScope
        : DailyRulesText.GroupLinkScope;
    public string EditorTitle => Model.SelectedRule is null
        ? DailyRulesText.NewRule
        : DailyRulesText.EditRule;
    public string ContextIdentity
    {
        get
        {
            var context = Model.Context;
            // With no context the identity is empty; otherwise the chosen account or group-link
            // format string receives AccountId as argument 0 and GroupLinkId as argument 1, which
            // is null in account scope.
            return context is null
                ? string.Empty
                : string.Format(context.GroupLinkId is null
                        ? DailyRulesText.AccountIdentity
                        : DailyRulesText.GroupLinkIdentity,
                    context.AccountId, context.GroupLinkId);
        }
    }
    public bool HasDraftChanges
    {
        get
        {
            if (!Model.IsLoaded)
                return false;
            var persisted = Model.SelectedRule?.Rule;
            // With no saved rule selected, the draft counts as changed as soon as any field leaves
            // its new-rule default: Inherit method, enabled, no document, Any direction.
            if (persisted is null)
                return Model.Method != DailyEntryRuleMethod.Inherit
                    || !Model.IsRuleEnabled
                    || Model.SelectedDocument?.Key is not null
                    || Model.Direction != DailyEntryDirection.Any;
            // Every delivery method other than Belritra maps to Device.
            var method = persisted.Binding.Method == DocumentDeliveryMethod.BelritraTemplate
                ? DailyEntryRuleMethod.Belritra
                : DailyEntryRuleMethod.Local;
            if (Model.SelectedDocument?.Key != persisted.Document ||
                Model.Direction != persisted.Direction ||
                Model.IsRuleEnabled != persisted.IsEnabled ||
                Model.Method != method)
                return true;
            // Template, revision and output are compared only for Belritra. A saved rule with no
            // output is compared as Image.
            return Model.IsBelritra &&
                (Model.SelectedTemplate?.Id != persisted.Binding.Template?.Id ||
                    Model.SelectedTemplate?.PublishedRevisionId != persisted.Binding.Revision?.Id ||
                    Model.Output != (persisted.Binding.Output ?? Cyrilia.WhatsApp.Provider.Abstractions.ProviderTemplateOutputType.Image));
        }
    }

    /// <summary>
    /// A null property name tells bindings that all properties changed, which covers every derived
    /// value here without tracking which model property feeds which.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args) =>
        PropertyChanged?.Invoke(this, new(null));

    public void Dispose()
    {
        Model.PropertyChanged -= OnModelChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
