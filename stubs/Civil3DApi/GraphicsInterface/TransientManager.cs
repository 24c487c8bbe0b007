// Stand-in for the host's API (Autodesk.AutoCAD.GraphicsInterface.TransientManager), written for this project.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    // Temporary graphics: there is no screen here, so it only keeps what is shown in which mode.
    public sealed class TransientManager : RXObject
    {
        private readonly List<(Drawable drawable, TransientDrawingMode mode)> _shown = new List<(Drawable, TransientDrawingMode)>();

        private TransientManager() { }

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        internal int Count => _shown.Count;

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null) return false;
            _shown.Add((drawable, mode));
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) =>
            _shown.RemoveAll(s => ReferenceEquals(s.drawable, drawable)) > 0;

        public bool EraseTransients(TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) =>
            _shown.RemoveAll(s => s.mode == mode) > 0;
    }
}
