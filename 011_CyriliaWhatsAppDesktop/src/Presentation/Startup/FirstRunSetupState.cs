/*
 * States of first-run setup, from scanning through applying or skipping.
 */
namespace Cyrilia.WhatsApp.Desktop.Presentation.Startup;

public enum FirstRunSetupState
{
    Ready,
    Scanning,
    Review,
    Blocked,
    Applying,
    Skipping,
    Completed,
    Uncertain
}
