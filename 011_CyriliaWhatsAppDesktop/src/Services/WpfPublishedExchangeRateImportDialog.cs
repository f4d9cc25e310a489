using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Automation;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// Shows the source-rate import window over the Exchange database's rates. A null reader (no
/// Exchange database) is reported inside the window.
/// </summary>
public sealed class WpfPublishedExchangeRateImportDialog(
    ISourceExchangeRateReader? reader,
    ILogger<SourceExchangeRatesViewModel> logger,
    IOperationalAuthorizationPolicy authorization) : IPublishedExchangeRateImportDialog
{
    public Task<ImportPublishedExchangeRate?> ShowAsync()
    {
        var model = new SourceExchangeRatesViewModel(reader, logger, authorization);
        var window = new SourceRateImportWindow(model);
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive);
        if (owner is not null) window.Owner = owner;
        model.CancelRequested += (_, _) => window.Close();
        return Task.FromResult(window.ShowDialog() == true ? window.Selection : null);
    }
}
