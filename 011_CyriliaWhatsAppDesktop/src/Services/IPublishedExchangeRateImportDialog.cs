/*
 * Shows the published exchange rate import dialog and returns the chosen import or null.
 */
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Services;

public interface IPublishedExchangeRateImportDialog
{
    Task<ImportPublishedExchangeRate?> ShowAsync();
}
