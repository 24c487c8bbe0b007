// Stand-in for Autodesk.Civil.DatabaseServices.Entity (the host's API), written for this project.
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Newtonsoft.Json.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // Every Civil object is a named curve-like entity with a description and a style (kept by the style's handle).
    public abstract class Entity : Curve
    {
        private string _name = string.Empty;
        private string _description = string.Empty;
        private long _style;

        public string Name
        {
            get => _name;
            set { AssertWriteEnabled(); _name = value ?? string.Empty; }
        }

        public string Description
        {
            get => _description;
            set { AssertWriteEnabled(); _description = value ?? string.Empty; }
        }

        public ObjectId StyleId
        {
            get => _style == 0 || Database == null ? ObjectId.Null : new ObjectId(Database, _style);
            set { AssertWriteEnabled(); _style = value.IsNull ? 0 : value.Handle.Value; }
        }

        public string StyleName
        {
            get => (StyleId.IsNull ? null : StyleId.Resolve() as StyleBase)?.Name ?? string.Empty;
            set
            {
                var style = Database == null ? null : CivilDocument.Objects<StyleBase>(Database)
                    .FirstOrDefault(s => StyleKind.IsInstanceOfType(s) && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase));
                if (style == null) throw new ArgumentException("No style named '" + value + "'.", nameof(value));
                StyleId = style.ObjectId;
            }
        }

        // False for Civil objects that no block holds (sites): they belong to the named objects dictionary.
        internal virtual bool LivesInBlock => true;

        // The kind of style this entity takes.
        internal virtual Type StyleKind => typeof(StyleBase);

        internal override void WriteJson(JObject o)
        {
            base.WriteJson(o);
            if (_name.Length > 0) o["name"] = _name;
            if (_description.Length > 0) o["description"] = _description;
            if (_style != 0) o["style"] = DrawingJson.HandleText(_style);
        }

        internal override void ReadJson(JObject o)
        {
            base.ReadJson(o);
            _name = (string)o["name"] ?? string.Empty;
            _description = (string)o["description"] ?? string.Empty;
            _style = DrawingJson.ReadHandle(o["style"]);
            if (!LivesInBlock && Database != null) OwnerId = Database.NamedObjectsDictionaryId;
        }
    }
}
