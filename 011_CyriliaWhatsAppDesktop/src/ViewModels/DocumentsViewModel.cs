using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Documents;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Document template catalog and the draft fields of the one being edited; saving adds a version,
/// and preview renders the draft definition as PNG.
/// </summary>
public sealed class DocumentsViewModel : INotifyPropertyChanged
{
    private readonly IDocumentTemplateManagementStore _store;
    private readonly IDocumentRenderer _renderer;
    private readonly string _userName;
    private readonly ILogger<DocumentsViewModel> _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly IProductSettingReader? _settings;
    private bool _loaded, _busy, _active = true, _allowed;
    private byte[]? _editingRowVersion;
    private string _templateCode = "", _displayName = "", _reportCode = "", _definitionText = "", _changeNotes = "";
    private bool _isEnabled = true;
    private DocumentTemplateCatalogItem? _selected;
    private ImageSource? _previewImage;

    public DocumentsViewModel(IDocumentTemplateManagementStore store, IDocumentRenderer renderer, string userName,
        ILogger<DocumentsViewModel>? logger = null, IOperationalAuthorizationPolicy? authorization = null, IProductSettingReader? settings = null)
    {
        _store = store; _renderer = renderer; _userName = userName; _settings = settings;
        _logger = logger ?? NullLogger<DocumentsViewModel>.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        _allowed = _authorization.Authorize(OperationalOperation.ManageDocuments).Allowed;
        _authorization.Changed += OnAuthorizationChanged;
        NewCommand = new(_ => BeginNew(), _ => CanView && !IsBusy);
        EditCommand = new(_ => BeginEdit(), _ => CanView && !IsBusy && Selected is not null);
        SaveCommand = new(() => SaveAsync(CancellationToken.None), () => CanView && !IsBusy, _authorization, OperationalOperation.ManageDocuments);
        PreviewCommand = new(() => PreviewAsync(CancellationToken.None), () => CanView && !IsBusy, _authorization, OperationalOperation.ManageDocuments);
    }

    public ObservableCollection<DocumentTemplateCatalogItem> Templates { get; } = [];
    public RelayCommand NewCommand { get; }
    public RelayCommand EditCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand PreviewCommand { get; }
    public bool CanView => _active && _authorization.Authorize(OperationalOperation.ManageDocuments).Allowed;
    public bool IsLoaded => _loaded;
    public bool IsBusy { get => _busy; private set { _busy = value; OnPropertyChanged(); RaiseCommands(); } }
    public long AuthorizationVersion { get; private set; }
    public int SaveVersion { get; private set; }
    public long? EditingId { get; private set; }
    public string? CatalogError { get; private set; }
    public string? ErrorMessage { get; private set; }
    public string? Status { get; private set; }
    public ImageSource? PreviewImage { get => _previewImage; private set { _previewImage = value; OnPropertyChanged(); } }
    public DocumentTemplateCatalogItem? Selected { get => _selected; set { _selected = value; OnPropertyChanged(); RaiseCommands(); } }
    public string TemplateCode { get => _templateCode; set { _templateCode = value ?? ""; OnPropertyChanged(); } }
    public string DisplayName { get => _displayName; set { _displayName = value ?? ""; OnPropertyChanged(); } }
    public string ReportCode { get => _reportCode; set { _reportCode = value ?? ""; OnPropertyChanged(); } }
    public string DefinitionText { get => _definitionText; set { _definitionText = value ?? ""; OnPropertyChanged(); } }
    public string ChangeNotes { get => _changeNotes; set { _changeNotes = value ?? ""; OnPropertyChanged(); } }
    public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; OnPropertyChanged(); } }

    public async Task EnsureLoadedAsync() { if (!_loaded) await ReloadAsync(); }

    public async Task ReloadAsync()
    {
        if (!CanView || IsBusy) return;
        IsBusy = true; ErrorMessage = null;
        try { await ReadCatalogAsync(_selected?.DocumentTemplateId, CancellationToken.None); SetStatus(DocumentsText.LoadedStatus); }
        catch (Exception exception)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(_logger, exception, "Documents.Load", "DOCUMENTS_LOAD_FAILED", DocumentsText.LoadErrorStatus, DocumentsText.RetryHint).DisplayText;
            SetStatus(DocumentsText.LoadErrorStatus);
        }
        finally { IsBusy = false; }
    }

    private async Task ReadCatalogAsync(long? selectedId, CancellationToken cancellationToken)
    {
        var items = await _store.ReadAsync(cancellationToken).ConfigureAwait(true);
        Templates.Clear();
        foreach (var item in items) Templates.Add(item);
        _selected = Templates.FirstOrDefault(item => item.DocumentTemplateId == selectedId);
        _loaded = true; CatalogError = null;
        OnPropertyChanged(null);
    }

    private void BeginNew()
    {
        EditingId = null; _editingRowVersion = null; PreviewImage = null;
        TemplateCode = DisplayName = ReportCode = ChangeNotes = "";
        DefinitionText = DocumentDesignerDefinitionCodec.Serialize(new DocumentDesignerDefinition("{CompanyName}", "{BusinessDate}", "{Caption}"));
        IsEnabled = true;
        SetStatus(DocumentsText.NewStatus);
    }

    private void BeginEdit()
    {
        if (Selected is not { } item) return;
        EditingId = item.DocumentTemplateId; _editingRowVersion = item.RowVersion; PreviewImage = null;
        TemplateCode = item.TemplateCode; DisplayName = item.DisplayName; ReportCode = item.ReportCode ?? "";
        DefinitionText = item.DefinitionText ?? DocumentDesignerDefinitionCodec.Serialize(new DocumentDesignerDefinition("{CompanyName}", "{BusinessDate}", "{Caption}"));
        ChangeNotes = ""; IsEnabled = item.IsEnabled;
        SetStatus(DocumentsText.EditingStatus);
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        if (!CanView || IsBusy) return;
        IsBusy = true; ErrorMessage = null;
        try
        {
            var result = await _store.SaveNewVersionAsync(new SaveDocumentTemplateVersionCommand(EditingId, TemplateCode.Trim(), DisplayName.Trim(), IsEnabled,
                ReportCode.Trim(), DefinitionText, _userName, string.IsNullOrWhiteSpace(ChangeNotes) ? null : ChangeNotes.Trim(), _editingRowVersion), cancellationToken).ConfigureAwait(true);
            if (!result.Succeeded) { SetStatus(result.ConcurrencyConflict ? DocumentsText.ConflictStatus : DocumentsText.SaveFailedStatus); return; }
            EditingId = result.DocumentTemplateId; SaveVersion++;
            try
            {
                await ReadCatalogAsync(result.DocumentTemplateId, cancellationToken);
                _editingRowVersion = Selected?.RowVersion;
                SetStatus(DocumentsText.SavedStatus);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Documents catalog refresh after save failed.");
                CatalogError = DocumentsText.SavedRefreshStatus; SetStatus(DocumentsText.SavedRefreshStatus);
            }
        }
        catch (Exception exception)
        {
            ErrorMessage = DesktopUiFailureReporter.Capture(_logger, exception, "Documents.Save", "DOCUMENT_SAVE_FAILED", DocumentsText.SaveErrorStatus, DocumentsText.RetryHint).DisplayText;
            SetStatus(DocumentsText.SaveFailedStatus);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Renders the draft definition over sample values through the document renderer, always as PNG;
    /// the company name is the one generation uses (the Company.DisplayName product setting).
    /// </summary>
    private async Task PreviewAsync(CancellationToken cancellationToken)
    {
        if (!CanView || IsBusy) return;
        IsBusy = true;
        try
        {
            var design = DocumentDesignerDefinitionCodec.ParseAndValidate(DefinitionText);
            var sample = new StructuredDocument(DisplayName, ReportCode,
                [new DocumentSection(ReportCode, [new DocumentField("AccountName", "—"), new DocumentField("AccountNumber", "—")])], [], null);
            var company = _settings is null ? null : await _settings.GetStringAsync("Company.DisplayName", cancellationToken).ConfigureAwait(true);
            var values = new Dictionary<string, string>
            {
                ["CompanyName"] = company ?? "", ["BusinessDate"] = DateTime.Today.ToString("yyyy-MM-dd"),
                ["AccountName"] = "—", ["AccountNumber"] = "—", ["Caption"] = DisplayName
            };
            var rendered = await _renderer.RenderAsync(DocumentDesignerDefinitionCodec.Apply(design, sample, values),
                DocumentDesignerDefinitionCodec.Options(design) with { Format = RenderOutputFormat.Png }, cancellationToken).ConfigureAwait(true);
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = new MemoryStream(rendered.Bytes); image.EndInit(); image.Freeze();
            PreviewImage = image;
            SetStatus(DocumentsText.PreviewReadyStatus);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Document preview failed.");
            PreviewImage = null; SetStatus(DocumentsText.PreviewErrorStatus);
        }
        finally { IsBusy = false; }
    }

    public void ResumePresentation() { _active = true; OnPropertyChanged(null); RaiseCommands(); }
    public void SuspendPresentation() { _active = false; OnPropertyChanged(null); RaiseCommands(); }

    /// <summary>
    /// Only a real change of access drops the catalog and the draft.
    /// </summary>
    private void OnAuthorizationChanged(object? sender, EventArgs args)
    {
        var allowed = _authorization.Authorize(OperationalOperation.ManageDocuments).Allowed;
        if (allowed != _allowed)
        {
            _allowed = allowed; AuthorizationVersion++; _loaded = false; Templates.Clear(); _selected = null; EditingId = null; PreviewImage = null;
        }
        OnPropertyChanged(null); RaiseCommands();
    }

    private void SetStatus(string status) { Status = status; OnPropertyChanged(nameof(Status)); }
    private void RaiseCommands() { NewCommand?.RaiseCanExecuteChanged(); EditCommand?.RaiseCanExecuteChanged(); SaveCommand?.RaiseCanExecuteChanged(); PreviewCommand?.RaiseCanExecuteChanged(); }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
