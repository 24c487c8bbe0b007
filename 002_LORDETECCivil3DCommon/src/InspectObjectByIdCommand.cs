/*
 * Registers the INSPECTOBJECTBYID command, whose Run opens a modal InspectObjectByIdView for the
 * active document. The view is given the command session that CadCommandGate.GetSession returns
 * for that document. Run does not return until the user closes the dialog.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common.MVVM.Views;

namespace LORDETEC.Civil3D.Common
{
    public class InspectObjectByIdCommand : BaseCommand
    {
        /// <summary>
        /// Ends with a space that the CommandMethod name does not have; CommandParameter returns it
        /// unchanged.
        /// </summary>
        public const string Parameter = "INSPECTOBJECTBYID ";

        public const string Title = "Inspect Object By ID";
        public const string Content = "This is a command to inspect an object by id";
        public const string ExpandedContent = "This is a command to inspect an object by id";
        public const string SmallIcon = @"Icons/command_smallicon.ico";
        public const string LargeIcon = @"Icons/command_largeicon.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => $"{Content}";
        public override string CommandExpandedContent => $"{ExpandedContent}";
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;

        // ============================================================
        // Auto CAD Command 
        // Note: Prefix for each command must be a unique due to the 
        //       fact that there could be multiple instances LORDETEC running 
        // ============================================================
        [CommandMethod("INSPECTOBJECTBYID")]
        public void ExecuteInspectObjectByIdCommand()
        {
            // Hands off to the inherited ExecuteCommand; the override of Run supplies the
            // command's work.
            this.ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // Provide the document's command session to the view
            var session = LORDETEC.Civil3D.Common.Helpers.CadCommandGate.GetSession(doc);
            // The session is looked up per document, so the view works against the same document
            // the command was run in.
            var view = new InspectObjectByIdView(session);
            // ShowDialog blocks, so Run and the command it belongs to stay open for as long as the
            // dialog is shown.
            view.ShowDialog();
        }
    }
}
