/*
 * Reads and writes DateOnly values in JSON as strings in the fixed yyyy-MM-dd form with the
 * invariant culture.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Noteboard.Core.Storage;

internal sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
	private const string Format = "yyyy-MM-dd";

	public override DateOnly Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		var value = reader.GetString();
		// A null token or any other layout throws, so a month or day without its leading zero, or
		// a value with a time part, is refused.
		if (value is null || !DateOnly.TryParseExact(value, Format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
		{
			throw new JsonException("日期必须使用 yyyy-MM-dd 格式。");
		}

		return result;
	}

	public override void Write(
		Utf8JsonWriter writer,
		DateOnly value,
		JsonSerializerOptions options)
	{
		writer.WriteStringValue(value.ToString(Format, System.Globalization.CultureInfo.InvariantCulture));
	}
}
