/*
 * Finds lists of geometry objects in a dictionary keyed by layer name. It first tries the layer
 * type as an exact key, then as a case-insensitive regular expression matched against every key.
 * An exact hit returns a copy of that one list. A pattern hit joins the lists of all matching
 * keys, in dictionary enumeration order, and stamps each GeometryWrapperBase item with its
 * position inside its own key's list. The pattern existence check runs before the gathering pass,
 * so a pattern hit scans the keys twice.
 */
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LORDETEC.Civil3D.Common
{
    public static class DictionaryExtensions
    {
        public static bool CanGetObjectListByLayerPattern<T>(this Dictionary<string, List<T>> blockObjects, string layerType)
        {
            // layerType is parsed as regex syntax, so '.' or '*' act as pattern characters, and an
            // unanchored pattern matches anywhere in a key; for example "LOT" matches
            // "C-LOT-LINE".
            Regex rx = new(layerType, RegexOptions.IgnoreCase);
            foreach (var key in blockObjects.Keys)
            {
                if (rx.IsMatch(key))
                {
                    return true;
                }
            }
            return false;
        }

        public static List<T> GetObjectListByLayerPattern<T>(Dictionary<string, List<T>> blockObjects, string layerType)
        {
            List<T> resultList = [];

            Regex rx = new(layerType, RegexOptions.IgnoreCase);

            foreach (var key in blockObjects.Keys)
            {
                if (rx.IsMatch(key))
                {
                    // The index restarts at zero for each matching key, so it is the position
                    // within that key's list, not within the combined result.
                    int index = 0;
                    foreach (T item in blockObjects[key])
                    {
                        if (item != null)
                        {
                            // check if we can get GeometryWrapperBase from the item object
                            GeometryWrapperBase geometryWrapperBase = item as GeometryWrapperBase;
                            // set index if we can cast to geometry wrapper base
                            if (geometryWrapperBase != null)
                                geometryWrapperBase.Index = index;
                        }
                        // Nulls still advance the index, so positions stay aligned with the source
                        // list: for [a, null, b], b gets Index 2.
                        index++;
                    }
                    // The whole source list is appended, nulls included.
                    resultList.AddRange(blockObjects[key]);
                }
            }

            return resultList;
        }
        public static List<GeometryWrapperBase> GetObjectsByLayerTypeFromDictionary(
    this Dictionary<string, List<GeometryWrapperBase>> blockLotObjects, string layerType)
        {
            var resultList = new List<GeometryWrapperBase>();


            // An exact key hit skips the regex path entirely, so Index values are not reassigned
            // here.
            if (blockLotObjects.TryGetValue(layerType, out var list))
            {
                resultList.AddRange(list);
                return resultList;
            }

            // No matching key yields an empty list rather than null.
            if (!DictionaryExtensions.CanGetObjectListByLayerPattern(blockLotObjects, layerType))
            {
                return resultList;
            }

            var curveResults = DictionaryExtensions.GetObjectListByLayerPattern(blockLotObjects, layerType);
            resultList.AddRange(curveResults);

            return resultList;
        }
    }
}
