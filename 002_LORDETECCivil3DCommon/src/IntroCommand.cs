/*
 * Registers the TUTORIAL command. It stores its title in GradingStateManager, and Run then shows
 * an introduction page built from IntroViewModel and the Intro path held by ModalManager. The
 * constants feed the ribbon properties, and Parameter keeps a trailing space that the attribute's
 * command name lacks.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Managers;
using Commands.Production;

namespace LORDETEC.Civil3D.Common
{
    public class IntroCommand : BaseCommand
    {
        public const string Parameter = "TUTORIAL ";
        public const string Title = "Tutorial";
        public const string Content = "Introduction to the LORDETEC Civil 3D tools";
        public const string ExpandedContent = "Get started with LORDETEC Civil 3D tools and learn about the available features";
        public const string SmallIcon = "Icons/book-small.ico";
        public const string LargeIcon = "Icons/book-large.ico";

        /// <summary>
        /// Overrides the ribbon size to Standard, as the login command does; the grading commands
        /// in this document keep the base value.
        /// </summary>
        public override RibbonItemSize RibbonSize => RibbonItemSize.Standard;

        #region Properties

        public override string CommandTitle => Title;

        public override string CommandContent => Content;

        public override string CommandLargeIcon => LargeIcon;

        public override string CommandSmallIcon => SmallIcon;

        public override string CommandExpandedContent => ExpandedContent;

        public override string CommandParameter => Parameter;

        #endregion

        /// <summary>
        /// Execute Intro command
        /// </summary>
        [CommandMethod("TUTORIAL")]
        public void ExecuteIntroCommand()
        {
            GradingStateManager.FormTitle = Title;
            ExecuteCommand();
        }

        /// <summary>
        /// Run Grading Intro commands 
        /// </summary>
        /// <param name="doc"></param>
        protected override void Run(Document doc)
        {
            WebView2View webView2View = new (new IntroViewModel(), ModalManager.Intro.Path);

            // Opened with ShowDialog rather than in the progress palette that the login and
            // grading views use.
            webView2View.ShowDialog();
        }
    }
}
