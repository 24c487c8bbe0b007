// Helper of the stand-in for the host's API (not a host type), written for this project: reads and writes
// a drawing as the plain JSON file described in stubs/README.md ("Drawing files (JSON)").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingJson
    {
        // Every concrete DBObject class of this assembly, by its short name (where no other class shares it)
        // and by its full name: a new class is read and written without being listed anywhere.
        private static readonly Lazy<Dictionary<string, Type>> TypesByName = new Lazy<Dictionary<string, Type>>(() =>
        {
            var types = typeof(DBObject).Assembly.GetTypes()
                .Where(t => typeof(DBObject).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null) != null)
                .ToList();
            var map = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in types.GroupBy(t => t.Name))
                if (group.Count() == 1) map[group.Key] = group.First();
            foreach (var t in types) map[t.FullName] = t;
            return map;
        });

        public static string TypeName(Type type) =>
            TypesByName.Value.TryGetValue(type.Name, out var t) && t == type ? type.Name : type.FullName;

        public static Type FindType(string name) =>
            name != null && TypesByName.Value.TryGetValue(name, out var t) ? t : throw new FormatException("Unknown object type in drawing file: " + name);

        public static string Write(Database db)
        {
            var root = new JObject
            {
                ["format"] = "drawing",
                ["version"] = 1,
                ["units"] = db.Insunits.ToString(),
                ["currentLayer"] = (db.Clayer.Resolve() as SymbolTableRecord)?.Name ?? "0",
            };
            var layers = new JArray();
            var entities = new JArray();
            var objects = new JArray();
            long modelSpace = db._modelSpace;
            foreach (var obj in db.AllObjects.OrderBy(o => o._handle))
            {
                if (obj.IsErased || obj is SymbolTable || obj.SavedByOwner) continue;
                var o = WriteObject(obj);
                if (obj is LayerTableRecord) layers.Add(o);
                else if (obj is Entity && obj._ownerHandle == modelSpace) { o.Remove("owner"); entities.Add(o); }
                else objects.Add(o);
            }
            root["layers"] = layers;
            root["entities"] = entities;
            root["objects"] = objects;
            return root.ToString(Formatting.Indented);
        }

        private static JObject WriteObject(DBObject obj)
        {
            var o = new JObject { ["type"] = TypeName(obj.GetType()), ["handle"] = HandleText(obj._handle) };
            if (obj._ownerHandle != 0 && !(obj is SymbolTableRecord) && !(obj.OwnerId.Resolve() is DBDictionary))
                o["owner"] = HandleText(obj._ownerHandle);
            obj.WriteJson(o);
            foreach (var key in o.Properties().Select(p => p.Name).Where(n => n.StartsWith("$")).ToList()) o.Remove(key);
            return o;
        }

        public static void Read(Database db, string json)
        {
            var root = JObject.Parse(json);
            db.IsLoading = true;
            try
            {
                if (root["units"] != null && Enum.TryParse((string)root["units"], true, out UnitsValue units)) db.Insunits = units;
                var items = new List<(JObject, Type, long defaultOwner)>();
                foreach (JObject o in (root["layers"] as JArray ?? new JArray()).OfType<JObject>())
                    items.Add((o, typeof(LayerTableRecord), db._layerTable));
                foreach (JObject o in (root["entities"] as JArray ?? new JArray()).OfType<JObject>())
                    items.Add((o, FindType((string)o["type"]), db._modelSpace));
                foreach (JObject o in (root["objects"] as JArray ?? new JArray()).OfType<JObject>())
                    items.Add((o, FindType((string)o["type"]), 0));

                // Handles given in the file are kept; objects without one get new handles after them.
                foreach (var (o, _, _) in items) if (o["handle"] != null) db.EnsureHandseedAbove(ReadHandle(o["handle"]));

                var loaded = new List<DBObject>();
                // Symbol table records first, so entities and other objects find their layers and blocks.
                foreach (var (o, type, owner) in items.OrderBy(i => typeof(SymbolTableRecord).IsAssignableFrom(i.Item2) ? 0 : 1))
                {
                    if (!typeof(DBObject).IsAssignableFrom(type)) throw new FormatException("Not a drawing object type: " + type);
                    long handle = ReadHandle(o["handle"]);
                    DBObject obj = typeof(SymbolTableRecord).IsAssignableFrom(type) ? LoadRecord(db, o, type, handle) : null;
                    if (obj == null && handle != 0 && db.Lookup(handle) is DBObject existing && existing.GetType() == type)
                        obj = existing;
                    if (obj == null)
                    {
                        obj = (DBObject)Activator.CreateInstance(type, true);
                        long ownerHandle = o["owner"] != null ? ReadHandle(o["owner"]) : owner != 0 ? owner
                            : obj is Entity ? db._modelSpace : 0;
                        db.AddObject(obj, ownerHandle == 0 ? ObjectId.Null : new ObjectId(db, ownerHandle), handle);
                    }
                    else if (o["owner"] != null && !(obj is SymbolTableRecord)) obj._ownerHandle = ReadHandle(o["owner"]);
                    obj._database = db;
                    obj.ReadJson(o);
                    obj.SetErasedForLoad(false);
                    loaded.Add(obj);
                }

                // Owners learn their members: block records their entities (in file order), tables their records.
                foreach (var obj in loaded)
                {
                    if (obj is Entity && db.Lookup(obj._ownerHandle) is BlockTableRecord btr && !btr._entities.Contains(obj._handle))
                        btr._entities.Add(obj._handle);
                }
                foreach (var obj in loaded) obj.OnFileLoaded();
                if (root["currentLayer"] != null && (db.LayerTableId.Resolve() as SymbolTable)?.Find((string)root["currentLayer"], false) is ObjectId clayer && !clayer.IsNull)
                    db.Clayer = clayer;
            }
            finally { db.IsLoading = false; }
        }

        // A record whose name is already in its table (layer "0", model space...) is that record; it takes the
        // file's handle so that references in the file find it.
        private static DBObject LoadRecord(Database db, JObject o, Type type, long handle)
        {
            var table = (SymbolTable)db.Lookup(TableFor(db, type));
            string name = (string)o["name"];
            if (string.IsNullOrEmpty(name)) throw new FormatException("A " + type.Name + " needs a name.");
            var id = table.Find(name, true);
            if (id.IsNull)
            {
                var record = (SymbolTableRecord)Activator.CreateInstance(type, true);
                table.AddRecord(record, handle);
                return record;
            }
            var existing = id.Resolve();
            if (handle != 0 && handle != existing._handle) db.Rekey(existing, handle);
            return existing;
        }

        private static long TableFor(Database db, Type type)
        {
            if (typeof(LayerTableRecord).IsAssignableFrom(type)) return db._layerTable;
            if (typeof(BlockTableRecord).IsAssignableFrom(type)) return db._blockTable;
            if (typeof(TextStyleTableRecord).IsAssignableFrom(type)) return db._textStyleTable;
            if (typeof(LinetypeTableRecord).IsAssignableFrom(type)) return db._linetypeTable;
            if (typeof(RegAppTableRecord).IsAssignableFrom(type)) return db._regAppTable;
            if (typeof(DimStyleTableRecord).IsAssignableFrom(type)) return db._dimStyleTable;
            if (typeof(ViewTableRecord).IsAssignableFrom(type)) return db._viewTable;
            if (typeof(UcsTableRecord).IsAssignableFrom(type)) return db._ucsTable;
            if (typeof(ViewportTableRecord).IsAssignableFrom(type)) return db._viewportTable;
            throw new FormatException("No table holds " + type.Name);
        }

        public static string HandleText(long handle) => handle.ToString("X", CultureInfo.InvariantCulture);

        // A handle is hexadecimal text ("1F") or a number.
        public static long ReadHandle(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return 0;
            if (token.Type == JTokenType.Integer) return (long)token;
            string s = ((string)token).Trim();
            if (s.Length == 0) return 0;
            return long.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static ObjectId ReadId(Database db, JToken token)
        {
            long h = ReadHandle(token);
            return h == 0 || db == null ? ObjectId.Null : new ObjectId(db, h);
        }

        public static JToken WriteId(ObjectId id) => id.IsNull ? null : (JToken)HandleText(id.Handle.Value);

        public static JArray WritePoint(Point3d p) => new JArray(p.X, p.Y, p.Z);
        public static JArray WritePoint(Point2d p) => new JArray(p.X, p.Y);
        public static JArray WriteVector(Vector3d v) => new JArray(v.X, v.Y, v.Z);

        // [x, y] or [x, y, z]
        public static Point3d ReadPoint(JToken token)
        {
            var a = (JArray)token;
            return new Point3d((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0);
        }

        public static Point2d ReadPoint2d(JToken token)
        {
            var a = (JArray)token;
            return new Point2d((double)a[0], (double)a[1]);
        }

        public static Vector3d ReadVector(JToken token, Vector3d fallback)
        {
            if (!(token is JArray a)) return fallback;
            return new Vector3d((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0);
        }

        // A colour index (256 by layer, 0 by block) or [r, g, b].
        public static JToken WriteColor(Color c) => c.IsByColor ? (JToken)new JArray(c.Red, c.Green, c.Blue) : c.ColorIndex;

        public static Color ReadColor(JToken token)
        {
            if (token is JArray a) return Color.FromRgb((byte)(int)a[0], (byte)(int)a[1], (byte)(int)a[2]);
            short index = (short)token;
            return index == 256 ? Color.FromColorIndex(ColorMethod.ByLayer, 256)
                : index == 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0)
                : Color.FromColorIndex(ColorMethod.ByAci, index);
        }

        // [[code, value], ...]; points as [x, y, z].
        public static JArray WriteTypedValues(IEnumerable<TypedValue> values)
        {
            var a = new JArray();
            foreach (var tv in values)
            {
                JToken v;
                switch (tv.Value)
                {
                    case null: v = JValue.CreateNull(); break;
                    case Point3d p: v = WritePoint(p); break;
                    case Point2d p2: v = WritePoint(p2); break;
                    case ObjectId id: v = WriteId(id); break;
                    case byte[] bytes: v = Convert.ToBase64String(bytes); break;
                    default: v = JToken.FromObject(tv.Value); break;
                }
                a.Add(new JArray(tv.TypeCode, v));
            }
            return a;
        }

        public static List<TypedValue> ReadTypedValues(JArray a)
        {
            var list = new List<TypedValue>();
            foreach (JArray pair in a.OfType<JArray>())
            {
                int code = (int)pair[0];
                var v = pair[1];
                object value;
                if (v is JArray pa) value = pa.Count == 2 ? (object)new Point2d((double)pa[0], (double)pa[1]) : ReadPoint(pa);
                else if (v.Type == JTokenType.Null) value = null;
                else value = ValueFor(code, v);
                list.Add(new TypedValue(code, value));
            }
            return list;
        }

        // The value's kind follows its DXF group code, as in the host.
        private static object ValueFor(int code, JToken v)
        {
            if (code == 1004 || (code >= 310 && code <= 319)) return Convert.FromBase64String((string)v);
            if ((code >= 10 && code < 60) || (code >= 110 && code < 150) || (code >= 210 && code < 240) || (code >= 460 && code < 470) || (code >= 1010 && code < 1060))
                return (double)v;
            if ((code >= 60 && code < 80) || (code >= 170 && code < 180) || (code >= 270 && code < 290) || (code >= 370 && code < 390) || (code >= 400 && code < 410) || (code >= 1060 && code < 1071))
                return (short)v;
            if ((code >= 90 && code < 100) || (code >= 420 && code < 430) || (code >= 440 && code < 460) || code == 1071)
                return (int)v;
            if (code >= 160 && code < 170) return (long)v;
            if (code >= 290 && code < 300) return (bool)v;
            return (string)v;
        }
    }
}
