using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Scheduling;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>Existing read models used by manual template previews and sends.</summary>
public sealed record ManualTemplateDataSources(
    IAccountReadStore Accounts,
    IProductSettingReader Settings,
    IPublishedExchangeRateStore Rates,
    INotificationHistoryReportSource History,
    IScheduledOperationalReportSource Reports,
    IExchangeSchemaProbe? Schema = null,
    IAccountStatementSourceReader? Statements = null,
    IAccountBalanceSourceReader? Balances = null,
    ITransfersReceivingSourceReader? Outgoing = null,
    ITransferOperationSourceReader? Disbursed = null,
    IExchangeAccountCatalogReader? Catalog = null);
