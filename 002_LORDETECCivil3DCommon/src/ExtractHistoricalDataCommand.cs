/*
 * Registers the EXTRACTHISTORICALDATA AutoCAD command, whose Run override supplies this command's
 * work to the base class. Run asks PersistentFileIdService for an ID kept with the drawing and
 * names a JSON output file after it. The file sits in the parent of the document folder. It then
 * runs HistoricalDataExtractor inside a transaction that Run opens and commits. InitializeSettings
 * adds a "historical" setting to the base settings, pointing at extracted.json in the same parent
 * folder. Run later reassigns the shared _historicalDataJsonPath field, so after Run the field
 * holds the ID-prefixed name rather than the value given to that setting.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Loggers;
using System.Collections.Generic;
using System.IO;

namespace LORDETEC.Civil3D.Common
{
    public class ExtractHistoricalDataCommand : BaseCommand
    {
        /// <summary>
        /// Ends with a space that the CommandMethod name lacks; this exact string is what
        /// CommandParameter hands to the base class.
        /// </summary>
        public const string Parameter = "EXTRACTHISTORICALDATA ";

        public const string Title = "Historical Data Extractor";
        public const string Content = "This is a tool extract the historical data from an already graded file";
        public const string ExpandedContent = "This is a tool extract the historical data from an already graded file";
        public const string SmallIcon = @"Icons/command_smallicon.ico";
        public const string LargeIcon = @"Icons/command_largeicon.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => $"{Content}";
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandExpandedContent => $"{ExpandedContent}";
        public override string CommandParameter => Parameter;
        // ============================================================
        // Auto CAD Command 
        // Note: Prefix for each command must be a unique due to the 
        //       fact that there could be multiple instances LORDETEC running 
        // ============================================================
        [CommandMethod("EXTRACTHISTORICALDATA")]
        public void ExecuteExtractHistoricalDataCommand()
        {
            // Delegates to the inherited ExecuteCommand; the command-specific work is in the Run
            // override below.
            this.ExecuteCommand();
        }

        protected override List<SettingModel> InitializeSettings()
        {
            // GetDirectoryName takes the parent of _documentFolderPath, so a folder path ending in
            // ...\A\B puts the file in ...\A as ...\A\extracted.json.
            this._historicalDataJsonPath = Path.Combine(Path.GetDirectoryName(this._documentFolderPath), "extracted.json");
            var settings = base.InitializeSettings();

            // The same path is passed for both value arguments of the "historical" setting.
            settings.Add(new SettingModel("historical", this._historicalDataJsonPath, this._historicalDataJsonPath));

            return settings;
        }
        protected override void Run(Document doc)
        {
            // Get a stable, persistent file ID for this drawing
            var persistentId = PersistentFileIdService.GetOrCreatePersistentFileId(doc);

            // Build the output path
            this._historicalDataJsonPath = Path.Combine(Path.GetDirectoryName(this._documentFolderPath), persistentId + "_extracted.json");

            // The extractor works in the caller's transaction (TopTransaction), so one is opened for it.
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                // The extractor receives the document and the ID-prefixed path built just above,
                // e.g. an ID of X gives X_extracted.json in the parent folder.
                var historicalDataExtractor = new HistoricalDataExtractor(doc, this._historicalDataJsonPath);
                historicalDataExtractor.Execute();
                // Reached only if Execute returns normally; if it throws, leaving the using block
                // disposes the uncommitted transaction and its changes are rolled back.
                tr.Commit();
            }
        }
    }
}
