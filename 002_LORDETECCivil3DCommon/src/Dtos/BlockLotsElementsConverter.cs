using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// Reads the "elements" section of a block-lots document into its lots: an array of lots, or
    /// an object whose property values are lots (keyed by lot id). Null or any other token gives an
    /// empty list, so the result is never null. Writes a plain array.
    /// </summary>
    public class BlockLotsElementsConverter : JsonConverter<List<Lot>>
    {
        public override List<Lot> ReadJson(JsonReader reader, Type objectType, List<Lot> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Array)
            {
                return token.Children()
                    .Where(child => child.Type == JTokenType.Object)
                    .Select(child => child.ToObject<Lot>(serializer))
                    .ToList();
            }

            if (token.Type == JTokenType.Object)
            {
                return ((JObject)token).Properties()
                    .Where(property => property.Value.Type == JTokenType.Object)
                    .Select(property => property.Value.ToObject<Lot>(serializer))
                    .ToList();
            }

            return new List<Lot>();
        }

        public override void WriteJson(JsonWriter writer, List<Lot> value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
