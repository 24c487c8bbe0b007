// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.Entity), written for this project.
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Layer and linetype are kept by name (as a person writes them in a drawing file); a new entity takes
    // the database's current layer when it is appended unless it was given one.
    public abstract class Entity : DBObject
    {
        private string _layer;
        private Color _color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        private string _linetype = "ByLayer";
        private double _linetypeScale = 1.0;
        private LineWeight _lineWeight = LineWeight.ByLayer;
        private bool _visible = true;

        public string Layer
        {
            get => _layer ?? "0";
            set
            {
                if (string.IsNullOrEmpty(value)) throw new Runtime.Exception(ErrorStatus.InvalidInput);
                AssertWriteEnabled();
                _layer = value;
            }
        }

        public ObjectId LayerId
        {
            get => (Database?.LayerTableId.Resolve() as SymbolTable)?.Find(Layer, false) ?? ObjectId.Null;
            set
            {
                var record = value.Resolve() as LayerTableRecord ?? throw new Runtime.Exception(ErrorStatus.InvalidInput);
                Layer = record.Name;
            }
        }

        public Color Color { get => _color; set { AssertWriteEnabled(); _color = value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); } }

        public int ColorIndex
        {
            get => _color.ColorIndex;
            set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value);
        }

        public LineWeight LineWeight { get => _lineWeight; set { AssertWriteEnabled(); _lineWeight = value; } }
        public bool Visible { get => _visible; set { AssertWriteEnabled(); _visible = value; } }

        public ObjectId BlockId => OwnerId;

        // The smallest box around the entity; the host throws for an entity without extents.
        public virtual Extents3d GeometricExtents => ComputeExtents() ?? throw new Runtime.Exception(ErrorStatus.InvalidExtents);
        public override Extents3d? Bounds => ComputeExtents();

        internal virtual Extents3d? ComputeExtents() => null;

        public virtual void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            TransformCore(transform);
        }

        public virtual Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Clone();
            copy.TransformCore(transform);
            return copy;
        }

        // Each entity moves its own geometry.
        internal virtual void TransformCore(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);

        /// <summary>
        /// Sets only layer, linetype and colour; the host also sets linetype scale, lineweight,
        /// visibility and other properties from the database, which keep their values here.
        /// </summary>
        public void SetDatabaseDefaults(Database database)
        {
            if (database == null) return;
            AssertWriteEnabled();
            _layer = (database.Clayer.Resolve() as SymbolTableRecord)?.Name ?? "0";
            _linetype = (database.Celtype.Resolve() as SymbolTableRecord)?.Name ?? "ByLayer";
            _color = database.Cecolor;
        }

        internal void TakeDatabaseDefaultsIfUnset(Database database)
        {
            if (_layer == null) _layer = (database.Clayer.Resolve() as SymbolTableRecord)?.Name ?? "0";
        }

        public void SetPropertiesFrom(Entity entity)
        {
            AssertWriteEnabled();
            _layer = entity._layer;
            _color = entity._color;
            _linetype = entity._linetype;
            _linetypeScale = entity._linetypeScale;
            _lineWeight = entity._lineWeight;
            _visible = entity._visible;
        }

        internal bool IsOnLockedLayer() => LayerId.Resolve() is LayerTableRecord r && r.IsLocked;

        /// <summary>
        /// Does nothing here; the host highlights the entity on screen.
        /// </summary>
        public void Highlight() { }

        /// <summary>
        /// The graphic system markers are ignored in each overload, so intersections are found for
        /// whole entities, not for sub-entities.
        /// </summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
            => CurveIntersector.Intersect(this, entityPointer, intersectType, null, points);

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, long thisGraphicSystemMarker, long otherGraphicSystemMarker)
            => CurveIntersector.Intersect(this, entityPointer, intersectType, null, points);

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
            => CurveIntersector.Intersect(this, entityPointer, intersectType, projectionPlane, points);

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, long thisGraphicSystemMarker, long otherGraphicSystemMarker)
            => CurveIntersector.Intersect(this, entityPointer, intersectType, projectionPlane, points);

        // The pieces (straight and circular) that make up the entity's path, for intersections; none by default.
        internal virtual System.Collections.Generic.List<CurvePiece> GetPieces() => null;

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            o["layer"] = Layer;
            if (!_color.IsByLayer) o["color"] = DrawingJson.WriteColor(_color);
            if (_linetype != "ByLayer") o["linetype"] = _linetype;
            if (_linetypeScale != 1.0) o["linetypeScale"] = _linetypeScale;
            if (_lineWeight != LineWeight.ByLayer) o["lineWeight"] = (int)_lineWeight;
            if (!_visible) o["visible"] = false;
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _layer = (string)o["layer"] ?? "0";
            _color = o["color"] == null ? Color.FromColorIndex(ColorMethod.ByLayer, 256) : DrawingJson.ReadColor(o["color"]);
            _linetype = (string)o["linetype"] ?? "ByLayer";
            _linetypeScale = (double?)o["linetypeScale"] ?? 1.0;
            _lineWeight = (LineWeight)((int?)o["lineWeight"] ?? (int)LineWeight.ByLayer);
            _visible = (bool?)o["visible"] ?? true;
        }
    }
}
