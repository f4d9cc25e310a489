/*
 * Steps of the WhatsApp onboarding flow, plus an unavailable state.
 */
namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding;

public enum WhatsAppOnboardingStep
{
    Choose,
    Qr,
    Verify,
    Done,
    Unavailable
}
