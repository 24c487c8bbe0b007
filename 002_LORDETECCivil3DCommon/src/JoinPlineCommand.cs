/*
 * Registers the JOINPLINE command, whose Run creates a JoinPline and calls its Execute; the
 * document passed to Run is not handed on. The command sets no form title and supplies no settings
 * list.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Core;

namespace LORDETEC.Civil3D.Common
{
    public class JoinPlineCommand : BaseCommand
    {
        public const string Parameter = "JOINPLINE ";
        public const string Title = "JoinGraphContinuousLines Polyline";
        public const string Content = "This is a tool to join polyline by distance";
        public const string ExpandedContent = "This is a tool to join polyline by distance";
        public const string SmallIcon = "Icons/command_smallicon.ico";
        public const string LargeIcon = "Icons/command_largeicon.ico";

        #region Properties

        public override string CommandTitle => Title;

        /// <summary>
        /// Returns the same literal as the Content constant instead of referencing it, so editing
        /// Content alone leaves this text unchanged; the same holds for CommandExpandedContent and
        /// ExpandedContent.
        /// </summary>
        public override string CommandContent =>  "This is a tool to join polyline by distance";

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandExpandedContent =>  "This is a tool to join polyline by distance";

        public override string CommandParameter => Parameter;

        #endregion
        /// <summary>
        ///  Initialize Command Settings
        /// </summary>
        /// <returns> list of setting models </returns>
        protected override List<SettingModel> InitializeSettings()
        {
            
            // The null-forgiving operator lets null pass as the non-nullable list return type, so
            // this command hands back no settings at all rather than an empty list.
            return null!;
        }
        /// <summary>
        /// Execute Join Polyline command
        /// </summary>
        [CommandMethod("JOINPLINE")]
        public void ExecuteJoinPlineCommand()
        {
            ExecuteCommand();
        }

        /// <summary>
        /// Run Join Polyline operations
        /// </summary>
        /// <param name="doc"></param>
        protected override void Run(Document doc)
        {
            JoinPline joinPline = new JoinPline();
            joinPline.Execute();
        }
    }
}
