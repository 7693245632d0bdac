/*
 * Writes any DataSet, including every dsoDataObject, as a JSON object whose first property "$type"
 * holds the runtime type's full name and assembly name, followed by one property per table, named
 * by TableName and written by JSON.NET's DataTableConverter. Reading resolves that type, removes
 * "$type" and lets the serializer build the rest.
 */
using System;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Pub.Common.DataObjects
{
    /// <summary>
    /// JSON of a data object held as object (UserControlData.ControlData): its tables, led by its
    /// "$type", which JSON.NET writes for no DataSet.
    /// </summary>
    public class ControlDataJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(DataSet).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue(value.GetType().FullName + ", " + value.GetType().Assembly.GetName().Name);
            foreach (DataTable table in ((DataSet)value).Tables)
            {
                writer.WritePropertyName(table.TableName);
                new DataTableConverter().WriteJson(writer, table, serializer);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject data = JObject.Load(reader);
            // With throwOnError true, Type.GetType throws when "$type" is absent or names a type
            // that cannot be loaded; a JSON null has already returned null above.
            Type type = Type.GetType((string)data["$type"], true);
            data.Remove("$type");
            return data.ToObject(type, serializer);
        }
    }
}
