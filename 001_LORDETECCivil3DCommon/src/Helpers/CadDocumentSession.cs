using System.Globalization;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcadDatabase = Autodesk.AutoCAD.DatabaseServices.Database;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Snapshot of the document and database that an asynchronous CAD tool invocation
    /// was created for, identified by a generation number.
    /// </summary>
    public sealed class CadDocumentSession
    {
        internal CadDocumentSession(AcadDocument document, AcadDatabase database, long generation)
        {
            Document = document;
            Database = database;
            Generation = generation;
            // Id is the generation as invariant text, for example generation 42 gives "42".
            Id = generation.ToString(CultureInfo.InvariantCulture);
        }

        public AcadDocument Document { get; }

        public AcadDatabase Database { get; }

        /// <summary>Process-local identity, independent of the CAD handle.</summary>
        public long Generation { get; }

        public string Id { get; }

        /// <summary>
        /// Set by code outside this class; the class itself never reads it.
        /// </summary>
        internal bool IsInvalidated { get; set; }
    }
}
