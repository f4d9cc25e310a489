/*
 * Parsed command token and arguments; RawArgumentsText rejoins the arguments with '#', giving
 * empty text when there are none.
 */
namespace Cyrilia.WhatsApp.Application.AutoReply;
public sealed record ParsedAutoReplyCommand(string OriginalText, string CleanText, string CommandToken, IReadOnlyList<string> Arguments)
{
    public string RawArgumentsText => Arguments.Count == 0 ? string.Empty : string.Join("#", Arguments);
}
