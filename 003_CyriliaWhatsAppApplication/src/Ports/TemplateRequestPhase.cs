/*
 * Byte-backed template request phases with the explicit values 0 through 3.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public enum TemplateRequestPhase : byte
{
    Ready = 0, Submitting = 1, Accepted = 2, Terminal = 3
}
