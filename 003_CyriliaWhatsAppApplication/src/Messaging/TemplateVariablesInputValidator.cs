/*
 * Checks template schemas, variable values and template revision selections, and throws the
 * exception built by TemplateJson.Invalid() on any failure. A schema is a JSON object that maps
 * field names to definitions, each with a kind and optional limits. ValidateAndFreeze validates
 * the schema, then rewrites the values in schema order through WriteObject and WriteValue. Along
 * the way it fills in defaults, rejects unknown fields and enforces types and limits. It returns a
 * copy of the input that carries the normalized variables JSON.
 */
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Text.Json;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TemplateVariablesInputValidator
{
    /// <summary>
    /// Byte caps handed to TemplateJson.ParseObject; the variables cap is also enforced by
    /// CheckSize on the rewritten output.
    /// </summary>
    private const int MaximumSchemaJsonBytes = 262144;
    private const int MaximumVariablesJsonBytes = 1048576;
    /// <summary>
    /// Applies to each properties object on its own, so nested objects get their own allowance of
    /// 100.
    /// </summary>
    private const int MaximumFieldDefinitions = 100;

    public static void ValidateSchema(string schemaJson)
    {
        using var schema = TemplateJson.ParseObject(schemaJson, MaximumSchemaJsonBytes);
        ValidateDefinitions(schema.RootElement);
    }

    public static PreparedTemplateDelivery ValidateAndFreeze(PreparedTemplateDelivery input)
    {
        Guard.NotNull(input, nameof(input));
        // Header checks run before any JSON is parsed, so a bad header fails without parsing cost.
        if (input.TemplateId == Guid.Empty || input.RevisionId == Guid.Empty || input.RevisionNumber < 1
            || string.IsNullOrWhiteSpace(input.TemplateName) || input.TemplateName.Length > 128
            || string.IsNullOrWhiteSpace(input.BindingVersion) || !Enum.IsDefined(input.Output))
        {
            throw TemplateJson.Invalid();
        }

        using var schema = TemplateJson.ParseObject(input.SchemaJson, MaximumSchemaJsonBytes);
        using var values = TemplateJson.ParseObject(input.VariablesJson, MaximumVariablesJsonBytes);
        // The schema must pass validation before writing, because WriteValue reads "kind",
        // "properties" and "items" with GetProperty, which throws a different exception when the
        // key is absent.
        ValidateDefinitions(schema.RootElement);

        using var output = new MemoryStream();
        // The writer is disposed in its own block so its pending bytes are flushed into the stream
        // before ToArray reads it.
        using (var writer = new Utf8JsonWriter(output))
        {
            WriteObject(writer, schema.RootElement, values.RootElement);
        }

        string normalized = System.Text.Encoding.UTF8.GetString(output.ToArray());
        // Re-parses the rewritten text under the variables cap, confirming it is still a single
        // JSON object.
        using var checkedJson = TemplateJson.ParseObject(normalized, MaximumVariablesJsonBytes);
        return input with { VariablesJson = normalized };
    }

    public static void ValidateSelection(
        ProviderTemplateItem template,
        ProviderTemplateRevision revision,
        ProviderTemplateOutputType output)
    {
        Guard.NotNull(template, nameof(template));
        Guard.NotNull(revision, nameof(revision));
        // The revision must be exactly the template's published one, not just any published
        // revision.
        if (!template.IsActive || template.Id == Guid.Empty || !revision.IsPublished
            || revision.Id == Guid.Empty || revision.RevisionNumber < 1
            || template.PublishedRevisionId != revision.Id || !Enum.IsDefined(output))
        {
            throw TemplateJson.Invalid();
        }

        using var manifest = TemplateJson.ParseObject(revision.ContentManifestJson, MaximumSchemaJsonBytes);
        // The manifest needs an "outputs" object with a property named by output.ToString() whose
        // value is an object. An absent "enabled" passes, while any value other than true fails.
        if (!manifest.RootElement.TryGetProperty("outputs", out var outputs)
            || outputs.ValueKind != JsonValueKind.Object
            || !outputs.TryGetProperty(output.ToString(), out var selected)
            || selected.ValueKind != JsonValueKind.Object
            || (selected.TryGetProperty("enabled", out var enabled) && enabled.ValueKind != JsonValueKind.True))
        {
            throw TemplateJson.Invalid();
        }
    }

    private static void ValidateDefinitions(JsonElement definitions)
    {
        if (definitions.ValueKind != JsonValueKind.Object)
        {
            throw TemplateJson.Invalid();
        }
        int count = 0;
        foreach (var definition in definitions.EnumerateObject())
        {
            // The counter is incremented before the test, so the 101st definition is the first to
            // be rejected; an empty object passes.
            if (++count > MaximumFieldDefinitions || string.IsNullOrWhiteSpace(definition.Name) || definition.Name.Length > 128)
            {
                throw TemplateJson.Invalid();
            }
            ValidateDefinition(definition.Value);
        }
    }

    private static void ValidateDefinition(JsonElement definition)
    {
        if (definition.ValueKind != JsonValueKind.Object
            || !definition.TryGetProperty("kind", out var kind)
            || kind.ValueKind != JsonValueKind.String)
        {
            throw TemplateJson.Invalid();
        }
        // Whitelist of definition keys, so a misspelled key such as "maxlength" is rejected rather
        // than ignored.
        foreach (var property in definition.EnumerateObject())
        {
            switch (property.Name)
            {
                case "kind" or "required" or "maxItems" or "allowNull" or "maxLength" or "defaultValue"
                    or "minimum" or "maximum" or "items" or "properties":
                    break;
                default:
                    throw TemplateJson.Invalid();
            }
        }
        // These calls only validate: Flag throws on non-booleans and Limit on values outside
        // 1..cap; their results are discarded here.
        Flag(definition, "required");
        Flag(definition, "allowNull");
        Limit(definition, "maxLength", 4096);
        Limit(definition, "maxItems", 1000);
        // JSON null bounds count as absent. If either side is null, the lifted comparison is false
        // and no error is raised.
        decimal? minimum = Bound(definition, "minimum"), maximum = Bound(definition, "maximum");
        if (minimum > maximum)
        {
            throw TemplateJson.Invalid();
        }
        // "properties" and "items" are required and checked only for Object and Array; the other
        // kinds may carry them unchecked.
        switch (kind.GetString())
        {
            case "Object":
                if (!definition.TryGetProperty("properties", out var properties))
                {
                    throw TemplateJson.Invalid();
                }
                ValidateDefinitions(properties);
                break;
            case "Array":
                if (!definition.TryGetProperty("items", out var items))
                {
                    throw TemplateJson.Invalid();
                }
                ValidateDefinition(items);
                break;
            case "String" or "Date" or "Number" or "Boolean":
                break;
            default:
                throw TemplateJson.Invalid();
        }
        // The default value is checked by writing it with WriteValue to a throwaway stream, so it
        // must meet the same type, null and limit rules as a real value.
        if (definition.TryGetProperty("defaultValue", out var value))
        {
            using var output = new MemoryStream();
            using var writer = new Utf8JsonWriter(output);
            WriteValue(writer, definition, value);
        }
    }

    /// <summary>
    /// Rejects value keys unknown to the schema, then writes fields in schema order. For example,
    /// schema {"a":{"kind":"String"},"b":{"kind":"Number","defaultValue":1}} with values {"a":"x"}
    /// yields {"a":"x","b":1}.
    /// </summary>
    private static void WriteObject(Utf8JsonWriter writer, JsonElement definitions, JsonElement values)
    {
        if (values.ValueKind != JsonValueKind.Object)
        {
            throw TemplateJson.Invalid();
        }
        foreach (var property in values.EnumerateObject())
        {
            if (!definitions.TryGetProperty(property.Name, out _))
            {
                throw TemplateJson.Invalid();
            }
        }
        writer.WriteStartObject();
        foreach (var definition in definitions.EnumerateObject())
        {
            JsonElement value;
            if (!values.TryGetProperty(definition.Name, out value))
            {
                if (!definition.Value.TryGetProperty("defaultValue", out value))
                {
                    // A missing field with no default is an error only if it is marked required;
                    // otherwise it is left out of the output.
                    if (Flag(definition.Value, "required"))
                    {
                        throw TemplateJson.Invalid();
                    }
                    continue;
                }
            }
            writer.WritePropertyName(definition.Name);
            WriteValue(writer, definition.Value, value);
        }
        writer.WriteEndObject();
    }

    private static void WriteValue(Utf8JsonWriter writer, JsonElement definition, JsonElement value)
    {
        // Null is tested before kind and needs allowNull true even on required fields or defaults.
        if (value.ValueKind == JsonValueKind.Null)
        {
            if (!Flag(definition, "allowNull"))
            {
                throw TemplateJson.Invalid();
            }
            writer.WriteNullValue();
            CheckSize(writer);
            return;
        }

        var kind = definition.GetProperty("kind").GetString();
        switch (kind)
        {
            case "String" or "Date":
                // Length counts UTF-16 code units against maxLength, which is 4096 when absent.
                if (value.ValueKind != JsonValueKind.String || value.GetString()!.Length > Limit(definition, "maxLength", 4096))
                {
                    throw TemplateJson.Invalid();
                }
                // Dates must be either yyyy-MM-dd or the round-trip "O" format; the original
                // string is written unchanged.
                if (definition.GetProperty("kind").GetString() == "Date"
                    && !DateTime.TryParseExact(value.GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
                    && !DateTimeOffset.TryParseExact(value.GetString(), "O", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
                {
                    throw TemplateJson.Invalid();
                }
                value.WriteTo(writer);
                break;
            case "Number":
                var number = TemplateJson.ExactDecimal(value);
                // Bounds are inclusive; the original number token is written, not the decimal.
                if ((Bound(definition, "minimum") is { } minimum && number < minimum)
                    || (Bound(definition, "maximum") is { } maximum && number > maximum))
                {
                    throw TemplateJson.Invalid();
                }
                value.WriteTo(writer);
                break;
            case "Boolean":
                if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                {
                    throw TemplateJson.Invalid();
                }
                value.WriteTo(writer);
                break;
            case "Object":
                WriteObject(writer, definition.GetProperty("properties"), value);
                break;
            case "Array":
                // Without maxItems, arrays are capped at 1000 items, each checked against the
                // "items" definition.
                if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > Limit(definition, "maxItems", 1000))
                {
                    throw TemplateJson.Invalid();
                }
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                {
                    WriteValue(writer, definition.GetProperty("items"), item);
                }
                writer.WriteEndArray();
                break;
            default:
                throw TemplateJson.Invalid();
        }
        // Size is checked after every value, nested ones included, so oversized output stops
        // early.
        CheckSize(writer);
    }

    private static void CheckSize(Utf8JsonWriter writer)
    {
        // Pending bytes are counted because they are not yet committed. For example, 1048570
        // committed plus 10 pending is 1048580, which exceeds 1048576 and throws.
        if (writer.BytesCommitted + writer.BytesPending > MaximumVariablesJsonBytes)
        {
            throw TemplateJson.Invalid();
        }
        writer.Flush();
    }

    /// <summary>
    /// Absent means false; any non-boolean value throws.
    /// </summary>
    private static bool Flag(JsonElement definition, string name)
    {
        if (!definition.TryGetProperty(name, out var value))
        {
            return false;
        }
        if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            throw TemplateJson.Invalid();
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// An absent key yields the cap itself, and explicit values must be integers from 1 to the cap,
    /// so maxLength 5000 or 0 throws.
    /// </summary>
    private static int Limit(JsonElement definition, string name, int maximum)
    {
        if (!definition.TryGetProperty(name, out var value))
        {
            return maximum;
        }
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var parsed) || parsed < 1 || parsed > maximum)
        {
            throw TemplateJson.Invalid();
        }
        return parsed;
    }

    private static decimal? Bound(JsonElement definition, string name)
        => definition.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? TemplateJson.ExactDecimal(value) : null;
}
