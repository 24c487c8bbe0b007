using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Loggers;
using System;
using System.Diagnostics;
using System.IO;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Ribbon command that creates the plug-in's LocalApplicationData\LORDETEC\Civil3D folder if
    /// needed and shows it in Windows Explorer.
    /// </summary>
    public class OpenAppDataFolderCommand : BaseCommand
    {
        #region Data

        /// <summary>
        /// The trailing space is part of the value; the CommandMethod attribute below registers
        /// the name without it.
        /// </summary>
        public const string Parameter = "OPENAPPDATAFOLDER ";
        public const string Title = "Open AppData Folder";
        public const string Content = "Opens the LORDETEC Civil3D AppData folder in Windows Explorer.";
        public const string ExpandedContent = "Opens the LORDETEC Civil3D AppData folder in Windows Explorer.";
        public const string SmallIcon = "Icons/bug-small.ico";
        public const string LargeIcon = "Icons/bug-large.ico";

        #endregion

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandParameter => Parameter;


        [CommandMethod("OPENAPPDATAFOLDER")]
        public void ExecuteOpenAppDataFolderCommand() =>
           ExecuteCommand();
        protected override void Run(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
        
            try
            {
                // Open the LORDETEC Civil3D AppData folder
                string appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC",
                    "Civil3D");

                // Explorer is handed a path that may not exist yet, so the folder is created
                // first; CreateDirectory also builds the missing LORDETEC parent.
                if (!Directory.Exists(appDataPath))
                {
                    Directory.CreateDirectory(appDataPath);
                }

                // The path is quoted so a profile folder containing spaces reaches Explorer as one
                // argument.
                Process.Start("explorer.exe", $"\"{appDataPath}\"");
                
            }
            catch (System.Exception ex)
            {
                // Failures are logged and shown in the editor rather than rethrown, so the command
                // ends quietly.
                WebView2InitLogger.Instance.LogMessage("[PLUGIN] Error opening AppData folder", ex);
                doc?.Editor?.WriteMessage($"\nError opening folder: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"\nError opening folder: {ex.Message}");
            }
        }

    }

}
