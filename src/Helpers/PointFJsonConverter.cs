using System;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelsaTor.Helpers
{
    /// <summary>
    /// Stores a PointF as {"X":..,"Y":..}; missing members stay 0.
    /// </summary>
    public class PointFJsonConverter : JsonConverter<PointF>
    {
        public override PointF Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole value and leaves the reader after it, as Read must.
            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
            {
                var root = doc.RootElement;
                // Names match case-sensitively, so "x" leaves X at 0; a member that is not a
                // number makes GetSingle throw.
                float x = root.TryGetProperty("X", out var xe) ? xe.GetSingle() : 0f;
                float y = root.TryGetProperty("Y", out var ye) ? ye.GetSingle() : 0f;
                return new PointF(x, y);
            }
        }

        public override void Write(Utf8JsonWriter writer, PointF value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("X", value.X);
            writer.WriteNumber("Y", value.Y);
            writer.WriteEndObject();
        }
    }
}
