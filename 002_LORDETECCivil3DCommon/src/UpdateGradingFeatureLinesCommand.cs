/*
 * Registers the UPDATEGRADINGFL AutoCAD command and supplies its title, description texts, icons
 * and parameter to BaseCommand through overrides. Run executes UpdateGradingFeatureLines inside
 * one transaction on the active document.
 */
using LORDETEC.Civil3D.Common.Commands;
using LORDETEC.Civil3D.Common.Managers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace LORDETEC.Civil3D.Common
{
    public class UpdateGradingFeatureLinesCommand : BaseCommand
    {
        /// <summary>
        /// The trailing space stays part of the parameter string the base class uses; CommandMethod
        /// registers the name without it.
        /// </summary>
        public const string Parameter = "UPDATEGRADINGFL ";
        public const string Title = "Manually Update Grading Feature Lines";
        public const string Content = "This is a command to update the grading feature lines";
        public const string ExpandedContent = "This is a command to update the grading feature lines";

        public const string SmallIcon = "Icons/command_smallicon.ico";
        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;

        /// <summary>
        /// The attribute names the command without the trailing space that Parameter keeps.
        /// </summary>
        [CommandMethod("UPDATEGRADINGFL")]
        public void ExecuteUpdateGradingFeatureLinesCommand() => ExecuteCommand();

        protected override void Run(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // The transaction belongs to DocumentManager.ActiveDocument, not the doc argument; it
            // is committed only when Execute returns without throwing, otherwise disposing it
            // uncommitted aborts it.
            using (var trans = DocumentManager.ActiveDocument.TransactionManager.StartTransaction())
            {
                var cmd = new LORDETEC.Civil3D.Common.Commands.UpdateGradingFeatureLines();
                cmd.Execute();
                trans.Commit();
            }
        }
    }
}
