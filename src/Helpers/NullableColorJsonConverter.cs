using System;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelsaTor.Helpers
{
    /// <summary>
    /// Stores a Color? as its ARGB integer in a JSON string, or null when it has no value.
    /// </summary>
    public class NullableColorJsonConverter : JsonConverter<Color?>
    {
        public override bool HandleNull => true;

        public override Color? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;
            string str = reader.GetString();
            if (string.IsNullOrEmpty(str) || !int.TryParse(str, out int argb))
                return null;
            return Color.FromArgb(argb);
        }

        public override void Write(Utf8JsonWriter writer, Color? value, JsonSerializerOptions options)
        {
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToArgb().ToString());
            else
                writer.WriteNullValue();
        }
    }
}
