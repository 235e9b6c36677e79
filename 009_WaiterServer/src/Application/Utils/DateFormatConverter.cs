/*
 * Converts DateTime to day-first text with a 24-hour clock and parses input with DateTime.Parse
 * under the current culture.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WaiterServer.Application.Utils;

public sealed class DateFormatConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// A null JSON string becomes empty, which DateTime.Parse rejects.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateTime.Parse(reader.GetString() ?? string.Empty);

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("dd.MM.yyyy HH:mm:ss"));
}
