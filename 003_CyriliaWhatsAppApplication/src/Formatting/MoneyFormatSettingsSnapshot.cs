/*
 * Pairs money-format options with an optional byte-array row version.
 */
namespace Cyrilia.WhatsApp.Application.Formatting;

public sealed record MoneyFormatSettingsSnapshot(MoneyFormatOptions Options, byte[]? RowVersion);
