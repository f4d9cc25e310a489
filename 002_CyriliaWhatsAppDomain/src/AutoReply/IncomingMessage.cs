/*
 * Byte-backed enums for incoming messages: private or group conversation, processing state, which
 * group members get auto-replies, and which kind of handler answers.
 */
namespace Cyrilia.WhatsApp.Domain.AutoReply;

public enum IncomingConversationType : byte
{
    Private = 0,
    Group = 1
}

public enum IncomingMessageState : byte
{
    Received = 0,
    Claimed = 1,
    RequestCreated = 2,
    Ignored = 3,
    Failed = 4
}

public enum GroupAutoReplyPolicy : byte
{
    Disabled = 0,
    AllMembers = 1,
    SelectedMembers = 2
}

public enum AutoReplyHandlerKind : byte
{
    BusinessQuery = 0,
    StaticText = 1,
    System = 2
}
