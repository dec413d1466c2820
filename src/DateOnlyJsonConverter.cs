using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>以 yyyy-MM-dd 格式对计划日期进行 JSON 编解码。</summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    /// <summary>从 yyyy-MM-dd 的中立 JSON 读取计划日期。</summary>
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => DateOnly.ParseExact(
            (reader.GetString() ?? throw new JsonException("计划日期不能为空。")),
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>以 yyyy-MM-dd 写出计划日期。</summary>
    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
}
