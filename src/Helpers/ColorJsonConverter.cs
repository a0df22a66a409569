/*
 * Stores a Color in JSON as the decimal string of its ToArgb value and reads it back; a null,
 * empty or unparsable string yields Black instead of an error.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelsaTor.Helpers
{
    public class ColorJsonConverter : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            try
            {
                string str = reader.GetString();
                if (string.IsNullOrEmpty(str))
                    return Color.Black; // дефолт
                // Example: "-16777216" parses to opaque black, 0xFF000000.
                return Color.FromArgb(int.Parse(str));
            }
            catch
            {
                return Color.Black;
            }
        }

        public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToArgb().ToString());
        }
    }
}
