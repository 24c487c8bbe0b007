/*
 * Pairs an AutoCAD document and its database with a generation number. The constructor is internal
 * and the public values are fixed once it has run, so only the internal IsInvalidated flag can
 * change.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System.Globalization;

namespace LORDETEC.Civil3D.Common.Helpers
{
    public sealed class CadDocumentSession
    {
        internal CadDocumentSession(
            Document document,
            Database database,
            long generation)
        {
            Document = document;
            Database = database;
            Generation = generation;
            // Invariant culture keeps the text independent of user settings; generation 42 gives
            // "42".
            Id = generation.ToString(CultureInfo.InvariantCulture);
        }

        public Document Document { get; private set; }
        public Database Database { get; private set; }
        public long Generation { get; private set; }
        public string Id { get; private set; }

        internal bool IsInvalidated { get; set; }
    }
}
