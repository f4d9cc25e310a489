/*
 * Outcomes of issuing a provider session creation, including an uncertain one.
 */
namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public enum ProviderSessionCreationState
{
    NotIssued,
    Rejected,
    Uncertain,
    Confirmed
}
