// Stand-in for the host's API (Autodesk.AutoCAD.Runtime.RXClass), written for this project.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.Runtime
{
    // One instance a managed type, so classes compare by reference as in the host.
    public sealed class RXClass : RXObject
    {
        private static readonly ConcurrentDictionary<Type, RXClass> Classes = new ConcurrentDictionary<Type, RXClass>();

        // DXF names the host gives its own entity classes; other AutoCAD classes use their upper-case name.
        private static readonly Dictionary<string, string> AcadDxfNames = new Dictionary<string, string>
        {
            ["Polyline"] = "LWPOLYLINE", ["Polyline2d"] = "POLYLINE", ["Polyline3d"] = "POLYLINE",
            ["DBText"] = "TEXT", ["DBPoint"] = "POINT", ["BlockReference"] = "INSERT",
            ["AttributeReference"] = "ATTRIB", ["AttributeDefinition"] = "ATTDEF", ["MLeader"] = "MULTILEADER",
            ["DBDictionary"] = "DICTIONARY", ["Xrecord"] = "XRECORD", ["LayerTableRecord"] = "LAYER",
            ["BlockTableRecord"] = "BLOCK_RECORD", ["Vertex2d"] = "VERTEX", ["PolylineVertex3d"] = "VERTEX",
        };

        // Civil class names that are not "AeccDb" and the type's name (ObjectClassTypeHelper matches them).
        private static readonly Dictionary<string, string> CivilNames = new Dictionary<string, string>
        {
            ["TinSurface"] = "AeccDbSurfaceTin",
        };

        private RXClass(Type type)
        {
            ManagedType = type;
            bool civil = type.Namespace != null && type.Namespace.StartsWith("Autodesk.Civil", StringComparison.Ordinal);
            string bare = type.Name.StartsWith("DB", StringComparison.Ordinal) ? type.Name.Substring(2) : type.Name;
            Name = civil && CivilNames.TryGetValue(type.Name, out var civilName) ? civilName : (civil ? "AeccDb" : "AcDb") + bare;
            // Civil classes: "AECC_" and the name in upper case with underscores (FeatureLine: AECC_FEATURE_LINE).
            DxfName = civil ? "AECC_" + Regex.Replace(bare, "(?<=[a-z0-9])(?=[A-Z])", "_").ToUpperInvariant()
                : AcadDxfNames.TryGetValue(type.Name, out var dxf) ? dxf : type.Name.ToUpperInvariant();
        }

        public static RXClass GetClass(Type type) => type == null ? null : Classes.GetOrAdd(type, t => new RXClass(t));

        public Type ManagedType { get; }
        public string Name { get; }
        public string DxfName { get; }
        public string AppName => string.Empty;

        public bool IsDerivedFrom(RXClass other) => other != null && other.ManagedType.IsAssignableFrom(ManagedType);

        public override string ToString() => Name;
    }
}
