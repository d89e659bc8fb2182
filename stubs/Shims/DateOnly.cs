// Stand-in for System.DateOnly, which .NET Framework 4.8 lacks: the members the program uses, and a
// JSON converter that writes "yyyy-MM-dd" as .NET's own does.
#if NETFRAMEWORK
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

[JsonConverter(typeof(DateOnlyJsonConverter))]
internal readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>
{
    readonly DateTime date;
    DateOnly(DateTime value) => date = value.Date;

    public static DateOnly FromDateTime(DateTime value) => new(value);
    public string ToString(string? format, IFormatProvider? provider = null) => date.ToString(format ?? "d", provider);
    public override string ToString() => date.ToString("d", CultureInfo.CurrentCulture);

    public bool Equals(DateOnly other) => date == other.date;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => date.GetHashCode();
    public int CompareTo(DateOnly other) => date.CompareTo(other.date);
    public static bool operator ==(DateOnly a, DateOnly b) => a.date == b.date;
    public static bool operator !=(DateOnly a, DateOnly b) => a.date != b.date;

    internal sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            new(DateTime.ParseExact(reader.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
#endif
