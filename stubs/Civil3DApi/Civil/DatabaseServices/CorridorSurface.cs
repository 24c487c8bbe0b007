// Stand-in for Autodesk.Civil.DatabaseServices.CorridorSurface (the host's API), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A corridor surface's definition: the link codes it uses, its boundaries and whether it is built.
    public sealed class CorridorSurface
    {
        private readonly Corridor _corridor;
        private readonly List<(string Code, bool Breakline)> _linkCodes = new List<(string, bool)>();
        private bool _isBuild = true;

        internal CorridorSurface(Corridor corridor, string name)
        {
            _corridor = corridor;
            Name = name ?? string.Empty;
            Boundaries = new CorridorSurfaceBoundaryCollection(corridor);
        }

        public string Name { get; }
        public CorridorSurfaceBoundaryCollection Boundaries { get; }

        public bool IsBuild
        {
            get => _isBuild;
            set { _corridor.Changing(); _isBuild = value; }
        }

        public void AddLinkCode(string linkCode, bool addAsBreakline)
        {
            if (string.IsNullOrEmpty(linkCode)) throw new ArgumentException("A link code needs a name.", nameof(linkCode));
            if (_linkCodes.Any(c => c.Code == linkCode)) throw new ArgumentException("The link code '" + linkCode + "' is already in the surface.");
            _corridor.Changing();
            _linkCodes.Add((linkCode, addAsBreakline));
        }

        internal JObject Write()
        {
            var o = new JObject { ["name"] = Name };
            if (_linkCodes.Count > 0) o["linkCodes"] = new JArray(_linkCodes.Select(c => (object)c.Code).ToArray());
            if (!_isBuild) o["isBuild"] = false;
            if (Boundaries.Count > 0) o["boundaries"] = new JArray(Boundaries.Select(b => (object)b.Name).ToArray());
            return o;
        }

        internal static CorridorSurface Read(Corridor corridor, JObject o)
        {
            var surface = new CorridorSurface(corridor, (string)o["name"]);
            // Link codes come back with the breakline flag off because Write saves only their
            // names, whereas Civil 3D keeps each link code's breakline setting with the drawing.
            foreach (var code in (JArray)o["linkCodes"] ?? new JArray()) surface._linkCodes.Add(((string)code, false));
            surface._isBuild = (bool?)o["isBuild"] ?? true;
            foreach (var name in (JArray)o["boundaries"] ?? new JArray()) surface.Boundaries.Items.Add(new CorridorSurfaceBoundary((string)name));
            return surface;
        }
    }
}
