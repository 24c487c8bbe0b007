/*
 * Registers PRESETASSOCIATION, whose Run creates a PresetAssociation bound to the current drawing
 * and calls its Execute; no settings, form title or prerequisite validation are handled here.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Core;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Execute operations on the PresetAssociationCommand
    /// </summary>
    public class PresetAssociationCommand : BaseCommand
    {
        public const string Parameter = "PRESETASSOCIATION ";
        public const string Title = "Preset Association";
        public const string Content = "This is a panel to set the project preset association";
        public const string ExpandedContent = "This is a panel to set the project preset association";
        public const string SmallIcon = "Icons/command_smallicon.ico";
        public const string LargeIcon = "Icons/command_largeicon.ico";

        #region Properties

        public override string CommandTitle => Title;

        /// <summary>
        /// Repeats the Content constant as a literal instead of referencing it, so CommandContent
        /// and CommandExpandedContent must be edited along with the constants to change the ribbon
        /// text.
        /// </summary>
        public override string CommandContent => "This is a panel to set the project preset association";

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandExpandedContent => "This is a panel to set the project preset association";

        public override string CommandParameter => Parameter;

        #endregion

        /// <summary>
        /// Execute Preset Association command
        /// </summary>
        [CommandMethod("PRESETASSOCIATION")]
        public void ExecutePresetAssociationCommand()
        {
            ExecuteCommand();
        }

        /// <summary>
        /// Run Preset Association operations
        /// </summary>
        /// <param name="doc"></param>
        protected override void Run(Document doc)
        {
            PresetAssociation presetAssociation = new(doc);
            // The PresetAssociation is a local of Run and is not stored, so each invocation works
            // on a new instance.
            presetAssociation.Execute();
        }

    }
}
