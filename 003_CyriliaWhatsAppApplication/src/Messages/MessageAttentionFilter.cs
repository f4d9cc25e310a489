/*
 * Message filter by attention state; the default 0 selects All.
 */
namespace Cyrilia.WhatsApp.Application.Messages;

public enum MessageAttentionFilter
{
    All = 0,
    Open = 1,
    Reviewed = 2
}
