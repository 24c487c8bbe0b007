/*
 * Registers LOTPRESETS. Its Run builds a GlobalSettings for the drawing, using the settings path
 * from ModalManager with /grading/lots appended, stores it in the static
 * GradingStateManager.GradingConstraints and calls Execute on it. Unlike the grading commands, it
 * sets no form title before ExecuteCommand.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Services;
using LORDETEC.Civil3D.Common.Managers;
using Commands.Production;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Execute operations on the LotPresetsCommand
    /// </summary>
    public class LotPresetsCommand : BaseCommand
    {
        public const string Parameter = "LOTPRESETS ";
        public const string Title = "Lot Presets";
        public const string Content = "Manage and apply lot grading presets";
        public const string ExpandedContent = "Create, edit, and assign lot-level presets to streamline grading";
        public const string SmallIcon = "Icons/lot-presets-small.ico";
        public const string LargeIcon = "Icons/lot-presets-large.ico";

        #region Properties

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        #endregion

        /// <summary>
        /// Execute LotPresetsCommand  command
        /// </summary>
        [CommandMethod("LOTPRESETS")]
        public void ExecuteLotPresetsCommand()
        {
            ExecuteCommand();
        }

        /// <summary>
        /// Run LotPresetsCommand operations
        /// </summary>
        /// <param name="doc"></param>
        protected override void Run(Document doc)
        {
            // Let service handle all UI and display logic
            GradingStateManager.GradingConstraints = new GlobalSettings(doc, ModalManager.Settings.Path + "/grading/lots");
            // Execute is called through the static property, so it runs on the instance just
            // stored, which replaces any GlobalSettings left there earlier, including the one the
            // zone presets command stores.
            GradingStateManager.GradingConstraints.Execute();
        }
    }    
}
