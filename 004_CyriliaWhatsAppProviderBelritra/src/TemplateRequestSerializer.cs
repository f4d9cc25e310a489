/*
 * Checks a frozen template send request and turns it into a UTF-8 JSON body. Any failed check
 * throws TemplateJson.Invalid() without naming the field.
 */
using System;
using System.Linq;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;
namespace Cyrilia.WhatsApp.Provider.Belritra;
public static class TemplateRequestSerializer {
 /// <summary>
 /// Caps: ChatId holds up to 100 printable non-space ASCII characters, TemplateName and
 /// IdempotencyKey up to 128 characters each, ReplyTo null or up to 200 characters. The variables
 /// and the whole body are each limited to 1048576 bytes, which is 1 MiB. Output is written as its
 /// enum name. The round-trip parse throws JsonException for nesting deeper than 8 levels.
 /// </summary>
 public static byte[] SerializeUtf8(FrozenTemplateSendRequest input){Guard.NotNull(input,nameof(input));if(!Guid.TryParse(input.SessionId,out var sid)||sid==Guid.Empty||input.TemplateRevision<1||!Enum.IsDefined(typeof(ProviderTemplateOutputType),input.Output))throw TemplateJson.Invalid();Required(input.ChatId,100);if(input.ChatId.Any(c=>c<33||c>126))throw TemplateJson.Invalid();Required(input.TemplateName,128);Required(input.IdempotencyKey,128);if(input.ReplyTo?.Length>200)throw TemplateJson.Invalid();using var vars=TemplateJson.ParseObject(input.VariablesJson,1048576);var bytes=JsonSerializer.SerializeToUtf8Bytes(new{sessionId=input.SessionId,chatId=input.ChatId,templateName=input.TemplateName,templateRevision=input.TemplateRevision,output=input.Output.ToString(),variables=vars.RootElement,idempotencyKey=input.IdempotencyKey,replyTo=input.ReplyTo},BelritraJson.Options);if(bytes.Length>1048576)throw TemplateJson.Invalid();using var roundTrip=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=8});return bytes;}
 /// <summary>
 /// Rejects null, empty or whitespace-only text as well as text longer than max.
 /// </summary>
 private static void Required(string? text,int max){if(string.IsNullOrWhiteSpace(text)||text.Length>max)throw TemplateJson.Invalid();}
}
