/*
 * Provides a ribbon-described RESETMETADATA command that walks model space and resets the stored
 * metadata of every object there. The base class supplies the UI properties and ExecuteCommand.
 * Run opens the block table and model-space record read-only inside one transaction. It passes
 * each object id to ResetResultBufferByObjectId and then commits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using static LORDETEC.Civil3D.Common.Helpers.ResultBufferHelpers;

namespace LORDETEC.Civil3D.Common.Core
{
    public class ResetMetadataCommand : BaseCommand
    {
        /// <summary>
        /// The command name keeps a trailing space; it is used for CommandParameter, while the
        /// registered command uses the name without it.
        /// </summary>
        public const string Parameter = "RESETMETADATA ";

        public override string CommandTitle => "Reset Metadata";

        public override string CommandContent => "Reset elements metadata";

        public override string CommandExpandedContent => "Reset elements metadata";

        public override string CommandLargeIcon => @"Icons/command_largeicon.ico";

        public override string CommandSmallIcon => @"Icons/command_smallicon.ico";

        public override string CommandParameter => Parameter;

        [CommandMethod("RESETMETADATA")]
        public void ExecuteResetMetadataCommand()
        {
            // Hands off to the base class entry point rather than calling Run directly.
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // The transaction comes from the active document's manager, while the database comes
            // from the doc argument.
            using (Transaction transaction = DocumentManager.ActiveDocument.TransactionManager.StartTransaction())
            {
                Database db = doc.Database;

                BlockTable bt = transaction.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                // Every id in model space is visited in record order, with no filtering by entity
                // type.
                foreach (ObjectId objectId in btr)
                    ResetResultBufferByObjectId(objectId);

                // Without Commit, disposing the transaction aborts it and any changes made within
                // it are rolled back.
                transaction.Commit();

            }
        }
    }

}
