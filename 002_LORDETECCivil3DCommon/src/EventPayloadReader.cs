/*
 * Pulls the layer type, a single layer name, or a whole EventPayload out of a payload that may
 * arrive as a JObject, another JToken or raw JSON text. Each reader checks the accepted shapes in
 * turn and returns null for anything it cannot read. GetSingleLayerName builds on TryDeserialize
 * and falls back to reading the "layerName" key directly.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

public static class EventPayloadReader
{
    public static string GetLayerType(object payload)
    {
        if (payload == null)
            return null;

        // JObject form
        if (payload is JObject jo)
        {
            var lt = jo["layerType"]?.ToString();
            // The key is absent here, so the method falls back to binding the whole object and
            // reads LayerType from it.
            if (lt is null)
            {
                var pl = jo.ToObject<EventPayload>();

                if (pl is null)
                    return null;

                return pl.LayerType;
            }
            return lt;
        }

        // Generic JToken (e.g., array element, string token, etc.)
        if (payload is JToken jt)
        {
            if (jt.Type == JTokenType.Object)
                return jt["layerType"]?.ToString();

            return null;
        }

        // String (may be JSON text)
        if (payload is string s && !string.IsNullOrWhiteSpace(s))
        {
            // Text that parses to an array or a plain value falls through to the final null. Text
            // that is not JSON is caught and also gives null.
            try
            {
                JToken root = JToken.Parse(s);
                if (root.Type == JTokenType.Object)
                    return root["layerType"]?.ToString();
            }
            catch (JsonException)
            {
                // not JSON
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Only object tokens are bound. Strings, arrays and other types give null without parsing.
    /// </summary>
    public static EventPayload? TryDeserialize(object payload)
    {
        if (payload is null) return null;

        if (payload is JObject jo)
            return jo.ToObject<EventPayload>();

        if (payload is JToken jt && jt.Type == JTokenType.Object)
            return jt.ToObject<EventPayload>();

        return null;
    }

    public static string? GetSingleLayerName(object payload)
    {
        // Handles: LayerNames: ["A"] OR LayerNames: ["A","B"] OR just the fields
        var p = TryDeserialize(payload);
        // Takes the first entry that is not blank. For ["", "A", "B"] the result is "A".
        var name = p?.LayerNames?.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        if (!string.IsNullOrWhiteSpace(name)) return name;

        // If custom shape (e.g., { "layerName": "..." })
        if (payload is JObject jo)
            return jo["layerName"]?.ToString();

        // Reached when deserialization gave no usable name, for example when every entry is blank.
        if (payload is JToken jt && jt.Type == JTokenType.Object)
            return jt["layerName"]?.ToString();

        return null;
    }
}
