// Stand-in for Autodesk.Civil.DatabaseServices.Site (the host's API), written for this project.
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace Autodesk.Civil.DatabaseServices
{
    // A named group: feature lines and parcel segments name their site (see FeatureLine.SiteId), and the
    // site lists them from the database. Sites live in the named objects dictionary, not in a block.
    public class Site : Entity
    {
        public Site() { }

        internal override bool LivesInBlock => false;

        public static ObjectId Create(CivilDocument document, string name)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A site needs a name.", nameof(name));
            if (CivilDocument.Objects<Site>(document.Database).Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A site named '" + name + "' already exists.", nameof(name));
            var site = new Site();
            site.Name = name;
            return CivilDocument.AddObject(document.Database, site);
        }

        public ObjectIdCollection GetFeatureLineIds() =>
            new ObjectIdCollection(CivilDocument.Objects<FeatureLine>(Database).Where(f => f.SiteId == ObjectId).Select(f => f.ObjectId).ToArray());

    }
}
