/*
 * Pairs an operation code with a display name.
 */
namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public sealed record AccountOperationChoice(string Code, string Name);
