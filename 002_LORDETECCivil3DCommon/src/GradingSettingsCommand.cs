/*
 * Registers the GRADINGSETTINGS command. Its Run builds the same Core.GlobalSettings type as
 * GlobalSettingsCommand does, but rooted at the grading subfolder of ModalManager.Settings.Path,
 * and executes it. Both commands store their instance in the one static
 * GradingStateManager.GradingConstraints property, so running either command replaces what the
 * other stored.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Commands.Production;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Views;

namespace LORDETEC.Civil3D.Common
{
    public class GradingSettingsCommand : BaseCommand
    {
        /// <summary>
        /// Carries a trailing space that the CommandMethod name below lacks; CommandParameter
        /// returns this exact value.
        /// </summary>
        public const string Parameter = "GRADINGSETTINGS ";

        public const string Title = "Grading Settings";
        public const string Content = "Configure overall grading defaults and behaviors";
        public const string ExpandedContent = "Review and edit grading defaults such as slopes, setbacks, and constraints";
        public const string SmallIcon = @"Icons/grading-settings-small.ico";
        public const string LargeIcon = @"Icons/grading-settings-large.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;
        // ============================================================
        // Auto CAD Command 
        // Note: Prefix for each command must be a unique due to the 
        //       fact that there could be multiple instances LORDETEC running 
        // ============================================================
        [CommandMethod("GRADINGSETTINGS")]
        public void ExecuteGradingSettingsCommand()
        {
            // Delegates to the inherited ExecuteCommand; the override of Run supplies the actual
            // work.
            this.ExecuteCommand();
        }
        protected override void Run(Document document)
        {
            // A settings path P gives P/grading. The static property is assigned before Execute,
            // so the earlier instance is gone even if Execute throws.
            GradingStateManager.GradingConstraints = new Core.GlobalSettings(document, $"{ModalManager.Settings.Path}/grading");
            GradingStateManager.GradingConstraints.Execute();
        }
    }
}
