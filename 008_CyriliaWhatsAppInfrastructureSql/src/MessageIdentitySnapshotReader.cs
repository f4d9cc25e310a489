/*
 * Turns columns of the current data-reader row into session and template identity snapshots. Each
 * reader returns null when the row holds nothing usable. Provider templates are rebuilt from the
 * PreparedJson document, and catalog templates from three columns.
 */
using System.Data.Common;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Messages;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

internal static class MessageIdentitySnapshotReader
{
    internal static MessageSessionSnapshot? ReadSession(DbDataReader reader)
    {
        // Guid.Empty counts as no session.
        var sessionId = reader["FrozenSessionId"] is Guid id && id != Guid.Empty ? id : (Guid?)null;
        long? deviceId = reader["ResolvedWhatsAppDeviceId"] is DBNull ? null
            : Convert.ToInt64(reader["ResolvedWhatsAppDeviceId"]);
        string? address = reader["ResolvedSenderDeviceAddress"] is DBNull ? null
            : Convert.ToString(reader["ResolvedSenderDeviceAddress"]);
        // Null is returned only when the session, device and address are all absent.
        return sessionId is null && deviceId is null && string.IsNullOrWhiteSpace(address)
            ? null
            : new MessageSessionSnapshot(sessionId, deviceId, address);
    }

    internal static MessageTemplateSnapshot? ReadTemplate(DbDataReader reader)
    {
        // PayloadKind 1 takes the template identity from PreparedJson. Any other kind uses the
        // catalog columns, and a NULL in any of the three gives null.
        if (Convert.ToByte(reader["PayloadKind"]) == 1)
            return ReadProvider(reader["PreparedJson"] is DBNull
                ? null : Convert.ToString(reader["PreparedJson"]));
        if (reader["MessageTemplateVersionId"] is DBNull || reader["TemplateCode"] is DBNull ||
            reader["TemplateVersionNo"] is DBNull)
            return null;
        var templateCode = Convert.ToString(reader["TemplateCode"])!;
        var version = Convert.ToInt32(reader["TemplateVersionNo"]);
        var providerVersionId = Convert.ToInt64(reader["MessageTemplateVersionId"]);
        // Only the code, version number and version id are set here.
        return new MessageTemplateSnapshot(templateCode, version, null, null, providerVersionId, null);
    }

    /// <summary>
    /// Needs non-empty TemplateId and RevisionId GUIDs, a non-blank TemplateName of at most 128
    /// characters, a positive integer RevisionNumber, and an Output from 1 to 3. If any check
    /// fails, or the JSON is malformed, the result is null.
    /// </summary>
    private static MessageTemplateSnapshot? ReadProvider(string? preparedJson)
    {
        if (string.IsNullOrWhiteSpace(preparedJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(preparedJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !TryGuid(root, "TemplateId", out var template) ||
                !TryGuid(root, "RevisionId", out var revision) ||
                !root.TryGetProperty("TemplateName", out var name) ||
                name.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(name.GetString()) || name.GetString()!.Length > 128 ||
                !root.TryGetProperty("RevisionNumber", out var version) ||
                version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out var number) || number <= 0 ||
                !root.TryGetProperty("Output", out var outputElement) ||
                outputElement.ValueKind != JsonValueKind.Number ||
                !outputElement.TryGetInt32(out var output) || output is < 1 or > 3) return null;
            return new(name.GetString()!, number, template, revision, null,
                (Cyrilia.WhatsApp.Provider.Abstractions.ProviderTemplateOutputType)output);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A GUID string that parses to Guid.Empty is rejected.
    /// </summary>
    private static bool TryGuid(JsonElement root, string property, out Guid value)
    {
        value = Guid.Empty;
        return root.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String &&
            element.TryGetGuid(out value) && value != Guid.Empty;
    }
}
