using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Cyrilia.WhatsApp.Desktop.Presentation.Provider;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// The route editor's fields over the provider page's route draft; saving stays with the page.
/// </summary>
public sealed class ProviderRouteEditorModel : INotifyPropertyChanged
{
    private readonly ProviderPresentationModel _presentation;

    public ProviderRouteEditorModel(ProviderPresentationModel presentation)
    {
        _presentation = presentation;
        // Every draft change re-reads all fields.
        _presentation.PropertyChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    private ProviderViewModel Model => _presentation.Model;
    public string Operation { get => Model.RouteOperationCode; set => Model.RouteOperationCode = value; }
    public string Branch { get => Model.RouteBranchScope; set => Model.RouteBranchScope = value; }
    public IReadOnlyList<RouteDestinationOption> DestinationOptions => Model.RouteDestinationOptions;
    public RouteDestinationOption SelectedDestinationOption { get => Model.SelectedRouteDestination; set => Model.SelectedRouteDestination = value; }
    public string Priority { get => _presentation.PriorityText; set => _presentation.PriorityText = value; }
    public IEnumerable<ProviderWhatsAppSession> TargetOptions => Model.WhatsAppSessions;
    public bool NoUsableTargets => Model.WhatsAppSessions.Count == 0;
    public ProviderWhatsAppSession? SelectedTarget
    {
        get => Model.WhatsAppSessions.FirstOrDefault(session => session.Id == _presentation.RouteTargetId);
        set => _presentation.RouteTargetId = value?.Id;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
