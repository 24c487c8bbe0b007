/*
 * A Json.NET converter that accepts either a JSON array or a single string for a string list. A
 * single string becomes a one-item list, and writing always emits an array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

public class SingleOrArrayConverter : JsonConverter<List<string>>
{
    public override List<string> ReadJson(JsonReader reader, Type objectType, List<string> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);
        if (token.Type == JTokenType.Array)
        {
            return token.ToObject<List<string>>();
        }
        else if (token.Type == JTokenType.String)
        {
            return new List<string> { token.ToObject<string>() };
        }
        // Any other token, such as a number or an object, yields an empty list instead of an
        // error.
        return new List<string>();
    }

    public override void WriteJson(JsonWriter writer, List<string> value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value);
    }
}
