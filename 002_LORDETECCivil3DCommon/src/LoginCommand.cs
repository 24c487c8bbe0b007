/*
 * Registers the DRTWRKACCOUNT command, which stores its title in GradingStateManager and, in Run,
 * shows the account page in the progress palette under that title. Failures of the AutoCAD runtime
 * exception type are printed on the command line, logged and rethrown. A success entry goes to the
 * debug log only once the palette call has returned.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.ViewModels;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Managers;
using Commands.Production;

namespace LORDETEC.Civil3D.Common
{
    public class LoginCommand : BaseCommand
    {
        public const string Parameter = "DRTWRKACCOUNT ";
        public const string Title = "Account / Login";
        public const string Content = "Sign in to your lordetec account";
        public const string ExpandedContent = "Sign in to access your lordetec account and settings";
        public const string SmallIcon = "Icons/user-small.ico";
        public const string LargeIcon = "Icons/user-large.ico";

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
        /// Execute Login command
        /// </summary>
        [CommandMethod("DRTWRKACCOUNT")]
        public void ExecuteLoginCommand()
        {
            GradingStateManager.FormTitle = Title;
            ExecuteCommand();
        }

        /// <summary>
        /// Run Grading Login commands 
        /// </summary>
        /// <param name="doc"></param>
        protected override void Run(Document doc)
        {
            // Track if we successfully showed the dialog
            bool dialogShownSuccessfully = false;

            try
            {
                Web2ViewControl loginView = new(new LoginViewModel(), ModalManager.Account.Path);
                // The caption is GradingStateManager.FormTitle as set by ExecuteLoginCommand; the
                // second flag is false here, where the grading commands in this document pass
                // true.
                PaletteSetServices.ShowProgressPalette(GradingStateManager.FormTitle, loginView, false, 100, true, true);
                // Set only after ShowProgressPalette returns, so any exception leaves it false and
                // the finally block writes nothing.
                dialogShownSuccessfully = true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                doc?.Editor?.WriteMessage($"\nFailed to sign in: {ex.Message}\n");
                GradingFeatureLinesLogger.Debug($"Failed to Sign in: {ex}");
                // A bare throw rethrows the same exception with its stack trace intact; exceptions
                // of other types skip this block and are neither printed nor logged here.
                throw;
            }
            finally
            {
                if (dialogShownSuccessfully)
                {
                    GradingFeatureLinesLogger.Debug($"\nSigned in successfully\n");
                }
            }
        }
    }
}
