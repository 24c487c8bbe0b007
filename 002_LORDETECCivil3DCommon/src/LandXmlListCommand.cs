/*
 * Registers the LORDETEC_CORRIDOR_LIST command. Its entry point calls the inherited
 * ExecuteCommand, and the overridden Run passes the document to
 * LandXmlImportService.ListDataFiles. The constants feed the title, descriptions, icons and
 * parameter overrides.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Experiments.LandXml;

namespace LORDETEC.Civil3D.Common
{
    public class LandXmlListCommand : BaseCommand
    {
        /// <summary>
        /// The trailing space is part of the value; the CommandMethod attribute below registers the
        /// name without it.
        /// </summary>
        public const string Parameter = "LORDETEC_CORRIDOR_LIST ";
        public const string Title = "List Corridor Exports";
        public const string Content = "Experimental: list corridor JSON exports available for Generate Corridor.";
        public const string ExpandedContent = "Lists JSON files in the LORDETEC Civil3D Data folder with road counts.";
        public const string SmallIcon = "Icons/bug-small.ico";
        public const string LargeIcon = "Icons/bug-large.ico";

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;

        [CommandMethod("LORDETEC_CORRIDOR_LIST")]
        public void ExecuteLandXmlListCommand() => ExecuteCommand();

        protected override void Run(Document doc)
        {
            // Listing is done entirely by the service, which receives the document as given.
            LandXmlImportService.ListDataFiles(doc);
        }
    }
}
