/*
 * Registers a command that opens a modal WebView2View. The view gets a new
 * LayerNameReviewViewModel and the name "layer-review". Parameter is used both as the AutoCAD
 * command name and as the value CommandParameter returns.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.MVVM;
using LORDETEC.Civil3D.Common.MVVM.Views;

namespace LORDETEC.Civil3D.Common
{
    public class WebView2SpikeCommand : BaseCommand
    {
        /// <summary>
        /// Unlike the other commands, this value has no trailing space and is also the registered
        /// command name.
        /// </summary>
        public const string Parameter = "WebView2Spike";
        public const string SmallIcon = @"Icons/command_smallicon.ico";
        public const string LargeIcon = @"Icons/command_largeicon.ico";

        public override string CommandTitle => "WebView2 Spike";
        public override string CommandContent => "WebView2 Spike";
        public override string CommandExpandedContent => "WebView2 Spike";
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;


        #pragma warning disable IDE1006 // Naming Styles
        [CommandMethod(Parameter)]
#pragma warning restore IDE1006
        public void ExecuteWebView2SpikeCommand()
        {
            // Delegates to the inherited ExecuteCommand; Run is the override that opens the view.
            ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // A fresh view model is created on every run, so nothing from an earlier review
            // session carries over.
            var view = new WebView2View(new LayerNameReviewViewModel(), "layer-review");
            // Blocks until the user closes the window.
            view.ShowDialog();
        }
    }
}
