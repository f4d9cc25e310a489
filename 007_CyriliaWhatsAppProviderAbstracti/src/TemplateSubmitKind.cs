/*
 * Three submit outcomes; Accepted is zero, so a default value means Accepted.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    public enum TemplateSubmitKind
    {
        Accepted = 0,
        Rejected,
        UnknownOutcome,
    }
}
