using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.Commands
{
    /// <summary>
    /// Writes to the active document's editor, skipping silently when no document is open.
    /// </summary>
    internal sealed class EditorOutputAdapter : IEditorOutput
    {
        /// <summary>
        /// The null-conditional call makes this a no-op when no editor is available.
        /// </summary>
        public void WriteMessage(string message)
        {
            DocumentManager.DocumentEditor?.WriteMessage(message);
        }
    }
}
