/*
 * Registers the LORDETEC_CORRIDOR command. Its entry point calls the inherited ExecuteCommand, and
 * the overridden Run passes the document to LandXmlImportService.ImportFromUserSelection. The
 * constants supply the title, descriptions, icons and parameter through the BaseCommand overrides.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Experiments.LandXml;

namespace LORDETEC.Civil3D.Common
{
    public class LandXmlImportCommand : BaseCommand
    {
        /// <summary>
        /// The trailing space is part of the value; the CommandMethod attribute below registers the
        /// name without it.
        /// </summary>
        public const string Parameter = "LORDETEC_CORRIDOR ";
        public const string Title = "Generate Corridor";
        public const string Content = "Experimental: generate corridors from LandXML viewer JSON export.";
        public const string ExpandedContent = "Opens a file picker for a *-data.json export from the LandXML viewer, then rebuilds alignments, profiles, assemblies, and corridors.";
        public const string SmallIcon = "Icons/bug-small.ico";
        public const string LargeIcon = "Icons/bug-large.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod("LORDETEC_CORRIDOR")]
        public void ExecuteLandXmlImportCommand() => ExecuteCommand();

        protected override void Run(Document doc)
        {
            // All import work happens in the service, which receives the document unchanged.
            LandXmlImportService.ImportFromUserSelection(doc);
        }
    }
}
