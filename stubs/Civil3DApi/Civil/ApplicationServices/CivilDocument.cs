// Stand-in for Autodesk.Civil.ApplicationServices.CivilDocument (the host's API), written for this project.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;

namespace Autodesk.Civil.ApplicationServices
{
    // The Civil view of one database: its collections are read from the objects the database holds.
    public sealed class CivilDocument
    {
        private static readonly ConditionalWeakTable<Database, CivilDocument> Documents = new ConditionalWeakTable<Database, CivilDocument>();

        internal Database Database { get; }
        private SettingsRoot _settings;

        private CivilDocument(Database database)
        {
            Database = database;
        }

        public static CivilDocument GetCivilDocument(Database database) =>
            database == null ? null : Documents.GetValue(database, db => new CivilDocument(db));

        public ObjectIdCollection GetSiteIds() => Ids<Site>();
        public ObjectIdCollection GetSurfaceIds() => Ids<Surface>();
        public ObjectIdCollection GetAlignmentIds() => Ids<Alignment>();
        public ObjectIdCollection GetSitelessFeatureLineIds() => new ObjectIdCollection(Objects<FeatureLine>(Database).Where(f => f.SiteId.IsNull).Select(f => f.ObjectId).ToArray());

        public CorridorCollection CorridorCollection => new CorridorCollection(Database);
        public AssemblyCollection AssemblyCollection => new AssemblyCollection(Database);
        public CogoPointCollection CogoPoints => new CogoPointCollection(Database);
        public StylesRoot Styles => new StylesRoot(Database);
        public SettingsRoot Settings => _settings ?? (_settings = new SettingsRoot());

        private ObjectIdCollection Ids<T>() where T : DBObject => new ObjectIdCollection(Objects<T>(Database).Select(o => o.ObjectId).ToArray());

        // Appends a new Civil entity, set up before, to a block (model space when none is given): as the host does, it
        // opens the block for write itself, in the top transaction if any, else on its own.
        internal static ObjectId AddEntity(Database database, Autodesk.AutoCAD.DatabaseServices.Entity entity, ObjectId blockId)
        {
            var top = database.TransactionManager.TopTransaction;
            using (var own = top == null ? database.TransactionManager.StartOpenCloseTransaction() : null)
            {
                var tr = top ?? own;
                var block = (BlockTableRecord)tr.GetObject(blockId.IsNull ? database.CurrentSpaceId : blockId, OpenMode.ForWrite);
                var id = block.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
                own?.Commit();
                return id;
            }
        }

        // Adds an object that no block holds (a site, a style), owned by the named objects dictionary.
        internal static ObjectId AddObject(Database database, DBObject obj)
        {
            database.AddObject(obj, database.NamedObjectsDictionaryId);
            database.RaiseObjectAppended(obj);
            return obj.ObjectId;
        }

        // The database's live objects of a type, in the order they were made.
        internal static IEnumerable<T> Objects<T>(Database database) where T : DBObject =>
            database.AllObjects.OfType<T>().Where(o => !o.IsErased).OrderBy(o => o.Handle.Value).ToList();
    }
}
