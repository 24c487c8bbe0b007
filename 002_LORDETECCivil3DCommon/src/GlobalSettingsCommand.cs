/*
 * Registers the GRADINGCONSTRAINTS command. Its Run builds a GlobalSettings object for the active
 * document, rooted at the geometry subfolder of ModalManager.Settings.Path, and executes it. The
 * object is kept in the static GradingStateManager.GradingConstraints. GradingSettingsCommand
 * assigns that same property with a grading subfolder, so the property holds whichever of the two
 * commands ran last.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Commands.Production;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Views;

namespace LORDETEC.Civil3D.Common
{
    public class GlobalSettingsCommand : BaseCommand
    {
        /// <summary>
        /// Ends with a space that the CommandMethod name lacks; this string is what
        /// CommandParameter returns.
        /// </summary>
        public const string Parameter = "GRADINGCONSTRAINTS ";

        public const string Title = "Geometry Settings";
        public const string Content = "Configure default geometry preparation rules";
        public const string ExpandedContent = "Review and edit geometry preparation defaults before grading";
        public const string SmallIcon = @"Icons/geometry-settings-small.ico";
        public const string LargeIcon = @"Icons/geometry-settings-large.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandParameter => Parameter;
        // ============================================================
        // Auto CAD Command 
        // Note: Prefix for each command must be a unique due to the 
        //       fact that there could be multiple instances LORDETEC running 
        // ============================================================
        [CommandMethod("GRADINGCONSTRAINTS")]
        public void ExecuteGlbalSettingsCommand()
        {
            // Hands control to the inherited ExecuteCommand; Run below is this command's override.
            this.ExecuteCommand();
        }
        protected override void Run(Document document)
        {
            // The folder is joined with a forward slash, so a settings path P gives P/geometry.
            // The new instance replaces any earlier one before Execute runs, even if Execute later
            // throws.
            GradingStateManager.GradingConstraints = new LORDETEC.Civil3D.Common.Core.GlobalSettings(document, $"{ModalManager.Settings.Path}/geometry");
            GradingStateManager.GradingConstraints.Execute();
        }
    }
}
