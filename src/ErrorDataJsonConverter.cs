using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;
using System;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Serializes the arguments map of an error code — a dictionary with string keys and values of an
/// arbitrary runtime type (e.g. <c>int</c>, <c>string</c>, <c>Guid</c> or <c>DateTime</c>) — using
/// the API's configured JSON options, so every value is written in its own format instead of
/// falling back to the default <c>object</c> converter.
/// </summary>
internal sealed class ErrorDataJsonConverter : JsonConverter<IDictionary<string, object?>>
{
    public override IDictionary<string, object?>? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        return JsonSerializer.Deserialize<Dictionary<string, object?>>(ref reader, options);
    }

    public override void Write(
        Utf8JsonWriter writer,
        IDictionary<string, object?> value,
        JsonSerializerOptions options)
    {
        // DictionaryKeyPolicy wins over PropertyNamingPolicy. With neither set, keys are written
        // exactly as stored.
        var namingPolicy = options.DictionaryKeyPolicy ?? options.PropertyNamingPolicy;

        writer.WriteStartObject();

        foreach (var entry in value)
        {
            writer.WritePropertyName(namingPolicy?.ConvertName(entry.Key) ?? entry.Key);
            // Serializing by runtime type picks each value's own converter, so a Guid or DateTime
            // is written in its usual format. A null value falls back to typeof(object) and is
            // written as null.
            JsonSerializer.Serialize(writer, entry.Value, entry.Value?.GetType() ?? typeof(object), options);
        }

        writer.WriteEndObject();
    }
}
