using Autodesk.AutoCAD.ApplicationServices.Core;

namespace LORDETEC.Civil3D.Common.Managers.ZWCAD
{
    /// <summary>
    /// Reads whether the host is busy in the active drawing; call it on the application thread.
    /// </summary>
    public static class ZWCADManager
    {
        /// <summary>
        /// Name of the command running in the active drawing, or an empty string when none is.
        /// </summary>
        public static string GetCommandInProgress()
        {
            return Application.DocumentManager?.MdiActiveDocument?.CommandInProgress ?? string.Empty;
        }

        /// <summary>
        /// True while a transaction is open on the active drawing's database.
        /// </summary>
        public static bool CheckTransactionInProgress()
        {
            var doc = Application.DocumentManager?.MdiActiveDocument;
            return doc != null && doc.TransactionManager.TopTransaction != null;
        }
    }
}
