/*
 * Registers ZONEPRESETS, which follows the lot presets command step for step but points
 * GlobalSettings at the settings path with /grading/zone appended. The instance is placed in the
 * static GradingStateManager.GradingConstraints before Execute is called on it.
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
    /// Execute operations on the ZonePresetsCommand
    /// </summary>
    public class ZonePresetsCommand : BaseCommand
    {
        public const string Parameter = "ZONEPRESETS ";
        public const string Title = "Zone Presets";
        public const string Content = "Configure zone templates and associations";
        public const string ExpandedContent = "Create, edit, and map zoning presets for consistent grading";
        public const string SmallIcon = "Icons/zone-presets-small.ico";
        public const string LargeIcon = "Icons/zone-presets-large.ico";

        #region Properties

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        #endregion

        /// <summary>
        /// Execute ZonePresetsCommand  command
        /// </summary>
        [CommandMethod("ZONEPRESETS")]
        public void ExecuteZonePresetsCommand()
        {
            ExecuteCommand();
        }

        /// <summary>
        /// Run ZonePresetsCommand operations
        /// </summary>
        /// <param name="doc"></param>
        protected override void Run(Document doc)
        {
            // Let service handle all UI and display logic
            GradingStateManager.GradingConstraints = new GlobalSettings(doc, ModalManager.Settings.Path + "/grading/zone");
            // Both preset commands write GradingConstraints, so whichever ran last owns the
            // property, and later readers see the zone or the lot instance depending on that
            // order. The path is plain string concatenation, so a settings path ending in a slash
            // would give a double slash before grading.
            GradingStateManager.GradingConstraints.Execute();
        }
    }
}
