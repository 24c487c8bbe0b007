/*
 * Clears the editor's pickfirst (implied) selection for a document. It can do this directly on the
 * application thread, or by queuing the clear through CadCommandGate for a document session. When
 * queued, the work checks again at run time that the document still belongs to that session and
 * that the session is still current before it clears anything.
 */
using System;
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace LORDETEC.Civil3D.Common.Helpers
{
    public static class BulkAutofixSelectionGuard
    {
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        /// <summary>
        /// One shared zero-length array is handed to SetImpliedSelection, so clearing allocates
        /// nothing.
        /// </summary>
        private static readonly ObjectId[] Empty = Array.Empty<ObjectId>();

        /// <summary>
        /// Returns true only once an empty implied selection has been set. A null document or
        /// editor, or a non-critical exception (logged with the reason), gives false. Critical
        /// exceptions escape the filter and propagate.
        /// </summary>
        public static bool ClearOnApplicationThread(Document document, string reason)
        {
            if (document == null)
            {
                return false;
            }

            try
            {
                Editor editor = document.Editor;
                if (editor == null)
                {
                    return false;
                }

                // A zero-length implied selection persists active pickfirst state.
                // Escape remains reserved for cancelling genuinely active commands.
                editor.SetImpliedSelection(Empty);
                return true;
            }
            catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
            {
                _logger.LogWarning(
                    "BulkAutofixSelectionGuard.Clear",
                    "Could not clear the implied selection before autofix work",
                    new Dictionary<string, object>
                    {
                        { "Reason", reason },
                        { "Error", ex.Message }
                    });
                return false;
            }
        }

        public static System.Threading.Tasks.Task<CadWorkOutcome> ClearAsync(
            CadDocumentSession session,
            string reason)
        {
            // A null session yields an already completed Failed task, and nothing is queued.
            if (session == null)
            {
                return System.Threading.Tasks.Task.FromResult(CadWorkOutcome.Failed);
            }

            // The work key embeds the session id. At run time the delegate returns false, without
            // clearing, when the document passed in is not the session's own or the session is no
            // longer current.
            return CadCommandGate.EnqueueAsync(
                session,
                "review-autofix:pickfirst-clear:" + session.Id,
                doc => doc != null
                    && ReferenceEquals(doc, session.Document)
                    && CadCommandGate.IsSessionCurrent(session)
                    && ClearOnApplicationThread(doc, reason),
                System.Threading.CancellationToken.None,
                CadWorkPolicy.RequireQuiescence,
                CadWorkOutcome.Failed);
        }
    }
}
