/*
 * Marks a DateTime member so System.Text.Json reads and writes it with DateFormatConverter.
 */
using System;
using System.Text.Json.Serialization;

namespace WaiterServer.Application.Utils;

public sealed class JsonDateTimeFormatAttribute : JsonConverterAttribute
{
    public override JsonConverter CreateConverter(Type typeToConvert) => new DateFormatConverter();
}
