/*
 * Shows one page per shell section inside PageHost and switches pages as the ShellViewModel's
 * Section changes. Navigation requests go through a guarded wrapper around the shell's
 * NavigateCommand, which lets the templates, documents and provider pages intercept leaving.
 * Attach runs on Loaded, or on a DataContext change while loaded, once the DataContext is a
 * ShellViewModel. Detach undoes every subscription and binding that Attach made. Pages are created
 * lazily, cached in _pages by section, and dropped only when the DataContext changes.
 * OnNavigationChanged, subscribed to the navigation model, is the single place that puts a page
 * into PageHost.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyrilia.WhatsApp.Desktop.Presentation.Composition;
using Cyrilia.WhatsApp.Desktop.Presentation.Customers;
using Cyrilia.WhatsApp.Desktop.Presentation.Documents;
using Cyrilia.WhatsApp.Desktop.Presentation.Groups;
using Cyrilia.WhatsApp.Desktop.Presentation.Inbox;
using Cyrilia.WhatsApp.Desktop.Presentation.Navigation;
using Cyrilia.WhatsApp.Desktop.Presentation.Outbox;
using Cyrilia.WhatsApp.Desktop.Presentation.Overview;
using Cyrilia.WhatsApp.Desktop.Presentation.Provider;
using Cyrilia.WhatsApp.Desktop.Presentation.Automation;
using Cyrilia.WhatsApp.Desktop.Presentation.Reports;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;
using Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;
using Cyrilia.WhatsApp.Desktop.Presentation.Templates;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Shell;

/// <summary>
/// Renders navigation around the unchanged legacy operational pages. This
/// shell owns no provider, dispatch, credential, activation, or update side
/// effects.
/// </summary>
public partial class ReplacementShellView : UserControl
{
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public static readonly DependencyProperty ShowEmbeddedHeaderProperty = DependencyProperty.Register(nameof(ShowEmbeddedHeader), typeof(bool), typeof(ReplacementShellView), new PropertyMetadata(true));
    public bool ShowEmbeddedHeader { get => (bool)GetValue(ShowEmbeddedHeaderProperty); set => SetValue(ShowEmbeddedHeaderProperty, value); }
    /// <summary>
    /// The setter is private because Attach sets this to the composer command and Detach sets it to
    /// null, so anything bound to it sees null while no shell is attached.
    /// </summary>
    public ICommand NewMessageCommand { get => (ICommand)GetValue(NewMessageCommandProperty); private set => SetValue(NewMessageCommandProperty, value); }
    public static readonly DependencyProperty NewMessageCommandProperty = DependencyProperty.Register(nameof(NewMessageCommand), typeof(ICommand), typeof(ReplacementShellView));

    /// <summary>
    /// Holds one page instance per section. Detach on Unloaded keeps it, so a reloaded view reuses
    /// its pages; only a DataContext change clears it.
    /// </summary>
    private readonly Dictionary<ShellSection, FrameworkElement> _pages = new();
    private ShellViewModel _shell;
    private ReplacementNavigation _navigation;
    /// <summary>
    /// Recreated on every Attach; it is enabled only while shell.Messages.CanOpenComposer is true.
    /// </summary>
    private RelayCommand _openComposer;
    /// <summary>
    /// Recreated on every Attach, so cached pages that captured an earlier instance need it
    /// reassigned.
    /// </summary>
    private RelayCommand _guardedNavigate;

    public ReplacementShellView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnContextChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs args) => Attach();
    private void OnUnloaded(object sender, RoutedEventArgs args) => Detach();
    private void OnContextChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Detach runs first so the previous shell's handlers and the navigation model are released
        // before the cache is dropped; the cached pages were bound to the previous view model.
        Detach();
        _pages.Clear();
        // When not yet loaded, OnLoaded performs the Attach later.
        if (IsLoaded) { Attach(); }
    }

    private void Attach()
    {
        // Loaded can fire again, for example after reparenting. An existing _shell makes this a
        // no-op, and so does a DataContext that is not a ShellViewModel.
        if (_shell is not null || DataContext is not ShellViewModel shell) { return; }
        _shell = shell;
        _guardedNavigate = new RelayCommand(parameter =>
        {
            var route = parameter?.ToString();
            // Navigating to the section already shown does nothing. The route is compared
            // case-insensitively to the enum name, so "dashboard" while Section is Dashboard
            // returns early. A null parameter gives a null route, which matches nothing and falls
            // through.
            if (string.Equals(route, shell.Section.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // When the templates page is showing, the navigation is passed as a callback to its
            // presentation's RequestAsync, which decides whether and when to run it. The returned
            // task is discarded, so this command returns before that decision.
            if (PageHost.Content is TemplatesPage { Presentation: { } presentation })
            {
                _ = presentation.RequestAsync(() =>
                {
                    shell.NavigateCommand.Execute(parameter);
                    return Task.CompletedTask;
                });
                return;
            }
            // Same deferral for the documents page.
            if (PageHost.Content is DocumentsPage { Presentation: { } documentsPresentation })
            {
                _ = documentsPresentation.RequestAsync(() =>
                {
                    shell.NavigateCommand.Execute(parameter);
                    return Task.CompletedTask;
                });
                return;
            }
            // Same deferral for the provider page.
            if (PageHost.Content is ProviderPage { Presentation: { } providerPresentation })
            {
                _ = providerPresentation.RequestAsync(() =>
                {
                    shell.NavigateCommand.Execute(parameter);
                    return Task.CompletedTask;
                });
                return;
            }
            // Any other page navigates immediately.
            shell.NavigateCommand.Execute(parameter);
        }, parameter => shell.NavigateCommand.CanExecute(parameter));
        // Published globally so other components navigate through the same guard; Detach clears it
        // again.
        ServiceSignals.NavigationCommand = _guardedNavigate;
        // Forwards the shell command's availability changes so controls bound to the guarded
        // command refresh their enabled state.
        shell.NavigateCommand.CanExecuteChanged += OnNavigationAvailabilityChanged;
        _navigation = new ReplacementNavigation(_guardedNavigate);
        NavigationHost.DataContext = _navigation;
        RouteTabs.DataContext = _navigation;
        _openComposer = new RelayCommand(_ => OpenComposer(), _ => shell.Messages.CanOpenComposer);
        NewMessageCommand = _openComposer;
        NewMessageButton.Command = _openComposer;
        // Ctrl+N opens the composer. Detach clears every input binding on this control, this one
        // included.
        InputBindings.Add(new KeyBinding(_openComposer, Key.N, ModifierKeys.Control));
        shell.PropertyChanged += OnShellChanged;
        shell.Messages.PropertyChanged += OnMessagesChanged;
        _navigation.PropertyChanged += OnNavigationChanged;
        // Selects the current section at once so a page appears without waiting for the next
        // Section change.
        _navigation.SelectSection(shell.Section);
    }

    /// <summary>
    /// Does nothing harmful when nothing is attached, because each step checks for null or only
    /// resets values. Setting PageHost.Content to null takes the page out of the view while _pages
    /// still holds it.
    /// </summary>
    private void Detach()
    {
        if (_shell is not null)
        {
            _shell.NavigateCommand.CanExecuteChanged -= OnNavigationAvailabilityChanged;
            _shell.PropertyChanged -= OnShellChanged;
            _shell.Messages.PropertyChanged -= OnMessagesChanged;
        }
        if (_navigation is not null)
        {
            _navigation.PropertyChanged -= OnNavigationChanged;
            _navigation.Dispose();
        }
        InputBindings.Clear();
        NavigationHost.DataContext = null;
        RouteTabs.DataContext = null;
        NewMessageButton.Command = null;
        NewMessageCommand = null;
        ServiceSignals.NavigationCommand = null;
        PageHost.Content = null;
        _navigation = null;
        _shell = null;
        _openComposer = null;
        _guardedNavigate = null;
    }

    /// <summary>
    /// Re-raises the shell command's CanExecuteChanged on the guarded command.
    /// </summary>
    private void OnNavigationAvailabilityChanged(object sender, EventArgs args) => _guardedNavigate?.RaiseCanExecuteChanged();
    private void OnShellChanged(object sender, PropertyChangedEventArgs args)
    {
        // Only Section changes resync the navigation model; other shell properties are ignored.
        if (args.PropertyName == nameof(ShellViewModel.Section) && _shell is not null) { _navigation?.SelectSection(_shell.Section); }
    }
    /// <summary>
    /// Any property change on Messages re-queries the composer command, since CanOpenComposer may
    /// have changed.
    /// </summary>
    private void OnMessagesChanged(object sender, PropertyChangedEventArgs args) => _openComposer?.RaiseCanExecuteChanged();
    private void OnNavigationChanged(object sender, PropertyChangedEventArgs args)
    {
        if (_shell is null || _navigation is null) { return; }
        // When the current section may not be shown, an access-denied text replaces the page, and
        // no page is created or cached for it.
        if (!_navigation.CanShowCurrent)
        {
            PageHost.Content = new TextBlock { Text = ReplacementText.AccessDenied, TextWrapping = TextWrapping.Wrap };
            return;
        }
        if (!_pages.TryGetValue(_shell.Section, out var page))
        {
            page = CreatePage(_shell.Section, _shell);
            _pages.Add(_shell.Section, page);
        }
        // A cached OverviewPage may still hold the commands from an earlier Attach, so the current
        // ones are reassigned each time it is shown.
        if (page is OverviewPage overview)
        {
            overview.NavigationCommand = _guardedNavigate;
            overview.ComposeCommand = NewMessageCommand;
        }
        PageHost.Content = page;
        // The toolbar's new-task button uses the scheduler page's NewCommand only while that page
        // is shown; for any other page it gets null.
        NewScheduledTaskButton.Command = page is ScheduledTasksView scheduled ? scheduled.Presentation?.NewCommand : null;
    }
    private void OpenComposer()
    {
        // Rechecked here because Execute can be called without consulting CanExecute.
        if (_shell?.Messages.CanOpenComposer != true) { return; }
        // The modal composer is owned by the containing window and gets the guarded command, so
        // its navigation passes through the same intercepts.
        var dialog = new MessageComposeWindow(_shell.Messages, _guardedNavigate) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Maps each section to a new page with its view model. An unlisted section throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private FrameworkElement CreatePage(ShellSection section, ShellViewModel shell) => section switch
    {
        ShellSection.Messages => new OutboxView { DataContext = shell.Messages, Actions = shell.OutboxActions },
        ShellSection.IncomingMessages => new IncomingPage { DataContext = shell.Messages.Incoming },
        ShellSection.Dashboard => new OverviewPage { DataContext = shell, NavigationCommand = _guardedNavigate, ComposeCommand = NewMessageCommand },
        ShellSection.Accounts => new AccountsPage { DataContext = shell.Accounts },
        ShellSection.Groups => CreateGroupsPage(shell),
        ShellSection.Reports => new ReportsPage { DataContext = shell.Reports },
        ShellSection.Scheduler => new ScheduledTasksView { DataContext = shell.Scheduler },
        ShellSection.AutoReply => new AutoReplyPage { DataContext = shell.AutoReply },
        ShellSection.SourceExchangeRates => new PublishedRatesPage { DataContext = shell.SourceExchangeRates },
        ShellSection.Templates => CreateTemplatesPage(shell),
        ShellSection.Documents => new DocumentsPage { DataContext = shell.Documents, NavigateTemplatesCommand = _guardedNavigate },
        ShellSection.Provider => new ProviderPage { DataContext = shell.Provider },
        ShellSection.Settings => new SystemLicensePage { DataContext = shell },
        ShellSection.WorkerService => new WorkerDiagnosticsPage { DataContext = shell },
        _ => throw new ArgumentOutOfRangeException(nameof(section), section, "Unknown shell route.")
    };

    private TemplatesPage CreateTemplatesPage(ShellViewModel shell)
    {
        var page = new TemplatesPage { DataContext = shell.Templates };
        // Goes to Documents through the shell's own command rather than the guarded one, and only
        // when that command can execute.
        page.DefinitionsRequested += () =>
        {
            if (shell.NavigateCommand.CanExecute(nameof(ShellSection.Documents)))
            {
                shell.NavigateCommand.Execute(nameof(ShellSection.Documents));
            }
        };
        return page;
    }

    private GroupsPage CreateGroupsPage(ShellViewModel shell)
    {
        var page = new GroupsPage { DataContext = shell.Groups };
        // The handler captures its own page so OpenLinkedAccount can check that this page is still
        // the one shown.
        page.AccountRequested += accountId => OpenLinkedAccount(page, accountId);
        return page;
    }

    private void OpenLinkedAccount(GroupsPage origin, long accountId)
    {
        var shell = _shell;
        // Ignores the request when detached, when a different page is now shown, or when
        // navigating to Accounts is not allowed.
        if (shell is null || !ReferenceEquals(PageHost.Content, origin) || !shell.NavigateCommand.CanExecute(nameof(ShellSection.Accounts))) { return; }
        // The Accounts page is created and cached before navigating, so the open request is queued
        // on the same instance that OnNavigationChanged will then show. For example, accountId 42
        // calls RequestOpenAccount(42), then navigation to Accounts displays that page. The cast
        // holds because CreatePage always builds an AccountsPage for Accounts.
        if (!_pages.TryGetValue(ShellSection.Accounts, out var page))
        {
            page = CreatePage(ShellSection.Accounts, shell);
            _pages.Add(ShellSection.Accounts, page);
        }
        ((AccountsPage)page).RequestOpenAccount(accountId);
        shell.NavigateCommand.Execute(nameof(ShellSection.Accounts));
    }
}
