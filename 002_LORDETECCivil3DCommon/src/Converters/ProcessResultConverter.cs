/*
 * Rebuilds an OperationResult from JSON, choosing the runtime type of its loosely typed Value from
 * the JSON token kind and the numeric ProcessType. Object values and arrays are mapped to edge,
 * elevation, distance-error, overlap or point DTOs by fixed process-type numbers. Nested arrays
 * are deserialized through the passed serializer, and then any element still holding a raw JObject
 * is converted. HandleId, FlagHandleId and Error are copied last on both return paths.
 * Combinations not matched leave Value as the OperationResult constructor set it.
 */
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Converters;

internal class ProcessResultConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(OperationResult);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        JObject jsonObject = JObject.Load(reader);

        // Without ProcessType the enum defaults to All and the raw number to 0, which matches none
        // of the numbered cases below.
        ProcessType enumValue = ProcessType.All;
        int processTypeInt = 0;
        if (jsonObject["ProcessType"] != null)
        {
            // The raw integer, not the enum, drives every branch below.
            processTypeInt = jsonObject["ProcessType"]!.ToObject<int>();
            enumValue = jsonObject["ProcessType"]!.ToObject<ProcessType>();
        }

        OperationResult actionResult = new OperationResult(enumValue);

        if (jsonObject["ActionResultType"] != null)
        {
            actionResult.ActionResultType = jsonObject["ActionResultType"]!.ToObject<ActionResultType>();
        }

        // A missing Value property is C# null here, while an explicit JSON null is a token that
        // reaches the final else and yields null.
        JToken? valueToken = jsonObject["Value"];
        if (valueToken == null)
        {
            // With no Value token, HandleId, FlagHandleId and Error are still read.
            actionResult.HandleId = jsonObject["HandleId"]?.ToString() ?? string.Empty;
            actionResult.FlagHandleId = jsonObject["FlagHandleId"]?.ToString() ?? string.Empty;
            actionResult.Error = jsonObject["Error"]?.ToString() ?? string.Empty;
            return actionResult;
        }
        if (valueToken.Type == JTokenType.String)
        {
            actionResult.Value = valueToken.ToString();
        }
        else if (valueToken.Type == JTokenType.Integer)
        {
            actionResult.Value = valueToken.ToObject<int>();
        }
        else if (valueToken.Type == JTokenType.Object)
        {
            // Process types other than 1, 5, 6 and 10 leave an object Value unset.
            if (processTypeInt == 1)
            {
                // Types 1 and 5 are converted without the outer serializer, so converters
                // registered on it do not apply; types 6 and 10 pass it.
                actionResult.Value = valueToken.ToObject<EdgeExtension>();
            }
            else if (processTypeInt == 5)
            {
                actionResult.Value = valueToken.ToObject<EdgeElevation>();
            }
            else if (processTypeInt == 6)
            {
                actionResult.Value = valueToken.ToObject<global::Dtos.PointDistanceError>(serializer);
            }
            else if (processTypeInt == 10)
            {
                actionResult.Value = valueToken.ToObject<global::Dtos.OverlapSegmentDto>(serializer);
            }
        }
        else if (valueToken.Type == JTokenType.Array)
        {
            // Only the first element decides the list type; an empty array leaves Value unset.
            var first = valueToken.First;
            if (first != null)
            {
                if (first.Type == JTokenType.Object && first["ProcessType"] != null)
                {
                    // Case order matters: outer 6 with element 10 fails the two paired checks and
                    // takes the point branch, while outer 10 with element 6 falls to the
                    // plain-list fallback.
                    int arrayElementProcessType = first["ProcessType"]!.ToObject<int>();
                    if (processTypeInt == 6 && arrayElementProcessType == 6)
                    {
                        // Elements are deserialized through the serializer, so any converter it
                        // holds for OperationResult applies to each one.
                        var distanceErrorList = valueToken.ToObject<List<OperationResult>>(serializer);
                        foreach (var item in distanceErrorList!)
                        {
                            if (item.Value is JObject jobj)
                            {
                                item.Value = jobj.ToObject<global::Dtos.PointDistanceError>(serializer);
                            }
                        }
                        actionResult.Value = distanceErrorList;
                    }
                    else if (processTypeInt == 10 && arrayElementProcessType == 10)
                    {
                        var overlapList = valueToken.ToObject<List<OperationResult>>(serializer);
                        foreach (var item in overlapList!)
                        {
                            if (item.Value is JObject jobj)
                            {
                                item.Value = jobj.ToObject<global::Dtos.OverlapSegmentDto>(serializer);
                            }
                        }
                        actionResult.Value = overlapList;
                    }
                    else if (arrayElementProcessType != 6)
                    {
                        var operationResultArray = valueToken.ToObject<List<OperationResult>>(serializer);
                        var points = new List<Point3d>();
                        foreach (var item in operationResultArray!)
                        {
                            if (item.Value is JObject jobj)
                            {
                                // Each raw element Value must carry X, Y and Z; a missing one
                                // throws, and nothing in this method catches it.
                                double x = jobj["X"]!.Value<double>();
                                double y = jobj["Y"]!.Value<double>();
                                double z = jobj["Z"]!.Value<double>();
                                var pt = new Point3d(x, y, z);
                                points.Add(pt);
                                item.Value = pt;
                            }
                        }
                        actionResult.Value = operationResultArray;
                    }
                    else
                    {
                        // Fallback: process as list of OperationResult
                        actionResult.Value = valueToken.ToObject<List<OperationResult>>(serializer);
                    }
                }
                else if (first.Type == JTokenType.Object && (processTypeInt == 1 || processTypeInt == 5))
                {
                    // Both Name and Value must be on the first element, otherwise Value stays
                    // unset.
                    if (first["Name"] != null && first["Value"] != null)
                    {
                        if (processTypeInt == 1)
                            actionResult.Value = valueToken.ToObject<List<EdgeExtension>>(serializer);
                        else
                            actionResult.Value = valueToken.ToObject<List<EdgeElevation>>(serializer);
                    }
                }
                else if (first.Type == JTokenType.Object && (processTypeInt == 4 || processTypeInt == 9))
                {
                    // Types 4 and 9 need only Name on the first element; 4 maps to EdgeExtension
                    // and 9 to EdgeElevation.
                    if (first["Name"] != null)
                    {
                        if (processTypeInt == 4)
                            actionResult.Value = valueToken.ToObject<List<EdgeExtension>>(serializer);
                        else
                            actionResult.Value = valueToken.ToObject<List<EdgeElevation>>(serializer);
                    }
                }
                else if (first.Type == JTokenType.Float || first.Type == JTokenType.Integer)
                {
                    // Mixed numbers are accepted, e.g. [1, 2.5] becomes [1.0, 2.5]; string or
                    // boolean arrays match no branch and leave Value unset.
                    actionResult.Value = valueToken.ToObject<List<double>>();
                }
            }
        }
        else
        {
            // Covers the remaining token kinds, e.g. a float gives a double and a boolean gives a
            // bool.
            actionResult.Value = valueToken.ToObject<object>();
        }

        // ToString on a non-string token yields its JSON text rather than an empty string.
        actionResult.HandleId = jsonObject["HandleId"]?.ToString() ?? string.Empty;
        actionResult.FlagHandleId = jsonObject["FlagHandleId"]?.ToString() ?? string.Empty;
        actionResult.Error = jsonObject["Error"]?.ToString() ?? string.Empty;
        return actionResult;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value);
    }
}
