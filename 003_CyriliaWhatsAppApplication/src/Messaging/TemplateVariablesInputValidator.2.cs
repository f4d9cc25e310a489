/*
 * Validates template variable schemas and turns caller-supplied variable values into a frozen JSON
 * object shaped by that schema. A schema is an object mapping names to definitions with a kind and
 * optional limits, nested through properties and items. ValidateAndFreeze checks delivery
 * metadata, parses schema and values under byte caps, validates the definitions, then rewrites the
 * values recursively through WriteObject and WriteValue, filling defaults and enforcing every
 * limit. ValidateSelection separately checks that a revision is the active template's published
 * one and that the chosen output is enabled.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TemplateVariablesInputValidator
{
    /// <summary>
    /// 256 KiB for schemas and manifests; 1 MiB for values, applied both when parsing and to the
    /// frozen output.
    /// </summary>
    private const int MaximumSchemaBytes = 262144;
    private const int MaximumVariablesBytes = 1048576;

    public static void ValidateSchema(string schemaJson)
    {
        using var schema = TemplateJson.ParseObject(schemaJson, MaximumSchemaBytes);
        ValidateDefinitions(schema.RootElement);
    }

    public static PreparedTemplateDelivery ValidateAndFreeze(PreparedTemplateDelivery input)
    {
        Guard.NotNull(input, nameof(input));
        if (input.TemplateId == Guid.Empty || input.RevisionId == Guid.Empty || input.RevisionNumber < 1 ||
            string.IsNullOrWhiteSpace(input.TemplateName) || input.TemplateName.Length > 128 ||
            string.IsNullOrWhiteSpace(input.BindingVersion) || !Enum.IsDefined(input.Output))
            throw TemplateJson.Invalid();
        using var schema = TemplateJson.ParseObject(input.SchemaJson, MaximumSchemaBytes);
        using var originalValues = TemplateJson.ParseObject(input.VariablesJson, MaximumVariablesBytes);
        ValidateDefinitions(schema.RootElement);
        using var buffer = new MemoryStream();
        // The writer is disposed before the buffer is read, so its final bytes are flushed into
        // it.
        using (var writer = new Utf8JsonWriter(buffer)) WriteObject(writer, schema.RootElement, originalValues.RootElement);
        string frozen = Encoding.UTF8.GetString(buffer.ToArray());
        // The frozen text is passed back through ParseObject with the same cap before being
        // returned.
        using var parsed = TemplateJson.ParseObject(frozen, MaximumVariablesBytes);
        // Only VariablesJson changes in the returned copy.
        return input with { VariablesJson = frozen };
    }

    public static void ValidateSelection(
        ProviderTemplateItem template,
        ProviderTemplateRevision revision,
        ProviderTemplateOutputType output)
    {
        Guard.NotNull(template, nameof(template));
        Guard.NotNull(revision, nameof(revision));
        if (!template.IsActive || template.Id == Guid.Empty || !revision.IsPublished || revision.Id == Guid.Empty ||
            revision.RevisionNumber < 1 || template.PublishedRevisionId != revision.Id || !Enum.IsDefined(output))
            throw TemplateJson.Invalid();
        using var manifest = TemplateJson.ParseObject(revision.ContentManifestJson, MaximumSchemaBytes);
        if (!manifest.RootElement.TryGetProperty("outputs", out var outputs) ||
            outputs.ValueKind != JsonValueKind.Object ||
            !outputs.TryGetProperty(output.ToString(), out var definition) ||
            definition.ValueKind != JsonValueKind.Object ||
            (definition.TryGetProperty("enabled", out var enabled) && enabled.ValueKind != JsonValueKind.True))
            throw TemplateJson.Invalid();
    }

    private static void ValidateDefinitions(JsonElement definitions)
    {
        if (definitions.ValueKind != JsonValueKind.Object) throw TemplateJson.Invalid();
        int count = 0;
        foreach (var property in definitions.EnumerateObject())
        {
            // The 101st property at any one level fails; each nested object level gets its own
            // count of 100.
            if (++count > 100 || string.IsNullOrWhiteSpace(property.Name) || property.Name.Length > 128)
                throw TemplateJson.Invalid();
            ValidateDefinition(property.Value);
        }
    }

    private static void ValidateDefinition(JsonElement definition)
    {
        if (definition.ValueKind != JsonValueKind.Object ||
            !definition.TryGetProperty("kind", out var kind) ||
            kind.ValueKind != JsonValueKind.String)
            throw TemplateJson.Invalid();
        // Any key outside this list rejects the definition, so misspelled options cannot be
        // silently ignored.
        foreach (var property in definition.EnumerateObject())
            if (property.Name is not ("kind" or "required" or "maxItems" or "allowNull" or "maxLength" or
                "defaultValue" or "minimum" or "maximum" or "items" or "properties")) throw TemplateJson.Invalid();
        // Flag and Limit are called here only for their type and range checks.
        Flag(definition, "required");
        Flag(definition, "allowNull");
        Limit(definition, "maxLength", 4096);
        Limit(definition, "maxItems", 1000);
        decimal? minimum = Bound(definition, "minimum"), maximum = Bound(definition, "maximum");
        // Lifted comparison: if either bound is missing the result is false, so only two present,
        // inverted bounds fail.
        if (minimum > maximum) throw TemplateJson.Invalid();
        switch (kind.GetString())
        {
            case nameof(ProviderTemplateVariableKind.Object):
                if (!definition.TryGetProperty("properties", out var nested)) throw TemplateJson.Invalid();
                ValidateDefinitions(nested);
                break;
            case nameof(ProviderTemplateVariableKind.Array):
                if (!definition.TryGetProperty("items", out var items)) throw TemplateJson.Invalid();
                ValidateDefinition(items);
                break;
            case nameof(ProviderTemplateVariableKind.String):
            case nameof(ProviderTemplateVariableKind.Date):
            case nameof(ProviderTemplateVariableKind.Number):
            case nameof(ProviderTemplateVariableKind.Boolean):
                break;
            default:
                throw TemplateJson.Invalid();
        }
        // A default is written into a discarded buffer through WriteValue, so defaults must pass
        // the same kind, length, range and size rules as supplied values.
        if (definition.TryGetProperty("defaultValue", out var defaultValue))
        {
            using var buffer = new MemoryStream();
            using var writer = new Utf8JsonWriter(buffer);
            WriteValue(writer, definition, defaultValue);
        }
    }

    private static void WriteObject(Utf8JsonWriter writer, JsonElement definitions, JsonElement values)
    {
        // Value names absent from the schema are rejected before anything is written.
        if (values.ValueKind != JsonValueKind.Object) throw TemplateJson.Invalid();
        foreach (var value in values.EnumerateObject())
            if (!definitions.TryGetProperty(value.Name, out _)) throw TemplateJson.Invalid();
        writer.WriteStartObject();
        // Output follows schema property order, not input order. A missing value takes its
        // defaultValue; with no default a required property fails and an optional one is omitted.
        foreach (var property in definitions.EnumerateObject())
        {
            if (!values.TryGetProperty(property.Name, out var value))
            {
                if (!property.Value.TryGetProperty("defaultValue", out value))
                {
                    if (Flag(property.Value, "required")) throw TemplateJson.Invalid();
                    continue;
                }
            }
            writer.WritePropertyName(property.Name);
            WriteValue(writer, property.Value, value);
        }
        writer.WriteEndObject();
    }

    private static void WriteValue(Utf8JsonWriter writer, JsonElement definition, JsonElement value)
    {
        // Null is checked before kind, so with allowNull true a null passes for any kind.
        if (value.ValueKind == JsonValueKind.Null)
        {
            if (!Flag(definition, "allowNull")) throw TemplateJson.Invalid();
            writer.WriteNullValue();
            CheckSize(writer);
            return;
        }
        switch (definition.GetProperty("kind").GetString())
        {
            case nameof(ProviderTemplateVariableKind.String):
            case nameof(ProviderTemplateVariableKind.Date):
                // Length is counted in UTF-16 characters against maxLength, 4096 by default.
                if (value.ValueKind != JsonValueKind.String || value.GetString()!.Length > Limit(definition, "maxLength", 4096)) throw TemplateJson.Invalid();
                // Dates must be either a plain year-month-day string or a round-trip "O"
                // timestamp; the text is kept as given.
                if (definition.GetProperty("kind").GetString() == nameof(ProviderTemplateVariableKind.Date) &&
                    !DateTime.TryParseExact(value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) &&
                    !DateTimeOffset.TryParseExact(value.GetString(), "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    throw TemplateJson.Invalid();
                value.WriteTo(writer); break;
            case nameof(ProviderTemplateVariableKind.Number):
                decimal number = TemplateJson.ExactDecimal(value);
                // A missing bound gives null, and comparing with null is false, so it never
                // rejects.
                if (number < Bound(definition, "minimum") || number > Bound(definition, "maximum")) throw TemplateJson.Invalid();
                value.WriteTo(writer); break;
            case nameof(ProviderTemplateVariableKind.Boolean):
                if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw TemplateJson.Invalid();
                value.WriteTo(writer); break;
            case nameof(ProviderTemplateVariableKind.Object):
                WriteObject(writer, definition.GetProperty("properties"), value); break;
            case nameof(ProviderTemplateVariableKind.Array):
                // maxItems defaults to 1000, and each item is checked against the single items
                // definition.
                if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > Limit(definition, "maxItems", 1000)) throw TemplateJson.Invalid();
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) WriteValue(writer, definition.GetProperty("items"), item);
                writer.WriteEndArray(); break;
            default: throw TemplateJson.Invalid();
        }
        CheckSize(writer);
    }

    private static void CheckSize(Utf8JsonWriter writer)
    {
        // Flushing after every value keeps BytesPending small, so committed plus pending is the
        // running size of the whole frozen output.
        if (writer.BytesCommitted + writer.BytesPending > MaximumVariablesBytes) throw TemplateJson.Invalid();
        writer.Flush();
    }

    private static bool Flag(JsonElement definition, string name)
    {
        if (!definition.TryGetProperty(name, out var value)) return false;
        // An absent flag means false; anything other than a JSON boolean fails.
        if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) throw TemplateJson.Invalid();
        return value.GetBoolean();
    }

    private static int Limit(JsonElement definition, string name, int maximum)
    {
        if (!definition.TryGetProperty(name, out var value)) return maximum;
        // An absent limit returns the ceiling; a present one must be an integer from 1 to that
        // ceiling, so maxLength 5000 fails against 4096.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result) || result < 1 || result > maximum) throw TemplateJson.Invalid();
        return result;
    }

    /// <summary>
    /// An absent or null bound yields null, meaning no limit on that side.
    /// </summary>
    private static decimal? Bound(JsonElement definition, string name) =>
        definition.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? TemplateJson.ExactDecimal(value) : null;
}
