using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcadRuntime = Autodesk.AutoCAD.Runtime;

namespace LORDETEC.Civil3D.Common.Managers
{
    // Requests to change DocumentActivationEnabled are deferred to the next Idle
    // event so the change is applied on the main thread; only the latest
    // requested state is applied.
    internal static class DocumentActivationManager
    {
        /// <summary>
        /// True while an Idle handler is attached; prevents attaching it twice when several
        /// requests arrive before the next Idle.
        /// </summary>
        private static bool _pending;
        private static bool _targetState;

        internal static void Enable() { Set(true); }
        internal static void Disable() { Set(false); }

        private static void Set(bool enable)
        {
            // Overwritten on every call, so only the last request before Idle takes effect.
            _targetState = enable;
            if (_pending) return;
            _pending = true;
            Application.Idle += OnIdle;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Detached first so the handler runs once per request batch; a later Set attaches it
            // again.
            Application.Idle -= OnIdle;
            _pending = false;
            try
            {
                bool want = _targetState;
                // Writes only when the state differs; AutoCAD exceptions from the write are
                // swallowed.
                if (Application.DocumentManager.DocumentActivationEnabled != want)
                    Application.DocumentManager.DocumentActivationEnabled = want;
            }
            catch (AcadRuntime.Exception) { }
        }
    }
}
