/*
 * Reads and writes IAction values polymorphically with System.Text.Json. Read buffers the whole
 * JSON object and looks up its numeric "Type" property. That value picks the concrete action
 * class, which is then deserialized from the same raw text with the caller's options. Write
 * serializes the value under its runtime type, so the fields of the concrete class are written
 * rather than only those of the interface.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelsaTor.Services;
using PelsaTor.Models;
namespace PelsaTor.Helpers
{
    public class ActionConverter : JsonConverter<IAction>
    {
        public override IAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole object, and GetRawText copies the text out before the
            // document is disposed.
            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
            {
                var root = doc.RootElement;
                // The property name is matched case-sensitively, so an object with "type" instead
                // of "Type" falls through to the exception below.
                if (root.TryGetProperty("Type", out var typeElement))
                {
                    // GetInt32 needs a JSON number that fits in an int; a string or fractional
                    // value throws here rather than reaching the JsonException.
                    ActionType actionType = (ActionType)typeElement.GetInt32();
                    switch (actionType)
                    {
                        case ActionType.AddText:
                            // Each branch deserializes into a concrete class rather than IAction,
                            // so this converter is not re-entered by the nested call.
                            return JsonSerializer.Deserialize<AddTextAction>(root.GetRawText(), options);
                        case ActionType.AddHighlight:
                            return JsonSerializer.Deserialize<AddHighlightAction>(root.GetRawText(), options);
                        case ActionType.AddNote:
                            return JsonSerializer.Deserialize<AddNoteAction>(root.GetRawText(), options);
                        case ActionType.AddLine:
                            return JsonSerializer.Deserialize<AddLineAction>(root.GetRawText(), options);
                        case ActionType.AddShape:
                            return JsonSerializer.Deserialize<AddShapeAction>(root.GetRawText(), options);
                        case ActionType.AddImage:
                            return JsonSerializer.Deserialize<AddImageAction>(root.GetRawText(), options);
                        case ActionType.AddPage:
                            return JsonSerializer.Deserialize<AddPageAction>(root.GetRawText(), options);
                        case ActionType.DeletePage:
                            return JsonSerializer.Deserialize<DeletePageAction>(root.GetRawText(), options);
                        case ActionType.UnderlineText:
                            return JsonSerializer.Deserialize<UnderlineAction>(root.GetRawText(), options);
                        case ActionType.ChangeLayout:
                            return JsonSerializer.Deserialize<PelsaTor.Models.ChangeLayoutAction>(root.GetRawText(), options);
                        case ActionType.ToggleLayout:
                            return JsonSerializer.Deserialize<PelsaTor.Models.ToggleLayoutAction>(root.GetRawText(), options);
                        case ActionType.AddFormula:
                            return JsonSerializer.Deserialize<AddFormulaAction>(root.GetRawText(), options);
                        case ActionType.AddChemFormula:
                            return JsonSerializer.Deserialize<AddChemFormulaAction>(root.GetRawText(), options);
                        case ActionType.AddPenStroke:
                            return JsonSerializer.Deserialize<AddPenStrokeAction>(root.GetRawText(), options);
                        case ActionType.AddTable:
                            return JsonSerializer.Deserialize<PelsaTor.Models.AddTableAction>(root.GetRawText(), options);
                    }
                }
                // Reached when "Type" is absent or its value matches no case above.
                throw new JsonException("Не удалось определить тип действия");
            }
        }

        public override void Write(Utf8JsonWriter writer, IAction value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
