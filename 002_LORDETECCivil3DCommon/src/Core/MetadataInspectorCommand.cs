using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.MVVM.Models;

namespace LORDETEC.Civil3D.Common.Core
{
    /// <summary>
    /// AutoCAD command entry for the Metadata Inspector tool.
    /// Delegates to the MetadataInspector manager.
    /// </summary>
    public class MetadataInspectorCommand : BaseCommand
    {
        /// <summary>
        /// The trailing space belongs to the value and ends the command when sent; the rest matches the
        /// CommandMethod name exactly; edit both together so the command parameter stays bound to the registered command.
        /// </summary>
        public const string Parameter = "INSPECTCFBMETADATA ";

        // ===== CommandInfo describing the parametered command =====
        public override string CommandTitle => "Metadata Inspector";
        public override string CommandContent => "Inspect and Edit elements metadata";
        public override string CommandExpandedContent => "Inspect and Edit elements metadata";
        public override string CommandLargeIcon => "Icons/command_largeicon.ico";
        public override string CommandSmallIcon => "Icons/command_smallicon.ico";

        /// <summary>
        /// The command parameter.
        /// </summary>
        public override string CommandParameter => Parameter;

        /// <summary>
        /// AutoCAD command method, bound to the Parameter.
        /// </summary>
        [CommandMethod("INSPECTCFBMETADATA")]
        public void ExecuteMetadataInspectorCommand()
        {
            ExecuteCommand();
        }

        /// <summary>
        /// Delegates to the MetadataInspector manager class.
        /// </summary>
        protected override void Run(Document doc)
        {
            // The inspector starts with an empty layer map and fills it from the picked curves'
            // own layers.
            var viewModel = new MetadataInspector(new Dictionary<string, List<LayerModel>>());

            viewModel.Execute();
        }
    }
}
