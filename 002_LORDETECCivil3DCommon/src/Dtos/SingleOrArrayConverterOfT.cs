using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// Reads a list written either as an array or as a single value (a one-item list), and writes a
    /// one-item list as its single value and any other list as an array.
    /// </summary>
    public class SingleOrArrayConverter<T> : JsonConverter<List<T>>
    {
        public override List<T> ReadJson(JsonReader reader, Type objectType, List<T> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Array)
            {
                return token.ToObject<List<T>>(serializer);
            }
            if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return new List<T>();
            }
            return new List<T> { token.ToObject<T>(serializer) };
        }

        public override void WriteJson(JsonWriter writer, List<T> value, JsonSerializer serializer)
        {
            if (value != null && value.Count == 1)
            {
                serializer.Serialize(writer, value[0]);
                return;
            }
            serializer.Serialize(writer, value);
        }
    }
}
