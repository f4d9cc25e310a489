namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

/// <summary>
/// Command text plus the logical parameter names in marker ordinal order.
/// </summary>
internal sealed record TransfersReceivingSql(string CommandText, IReadOnlyList<string> ParameterOrder);

internal sealed record TransferOperationSql(string CommandText, IReadOnlyList<string> ParameterOrder);
