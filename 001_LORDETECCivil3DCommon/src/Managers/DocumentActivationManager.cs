using System;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// Defers changes to AutoCAD's document activation setting to the next idle event.
    /// </summary>
    internal static class DocumentActivationManager
    {
        private static bool _pending;
        private static bool _targetState;

        internal static void Enable() => Set(true);

        internal static void Disable() => Set(false);

        /// <summary>
        /// A burst of calls before the next idle event collapses to one handler and one write,
        /// using the last requested state. Enable then Disable leaves the setting unchanged.
        /// </summary>
        private static void Set(bool enable)
        {
            // Only the last requested state is applied on the next idle event;
            // the value is written only when it differs from the current one.
            _targetState = enable;
            if (!_pending)
            {
                _pending = true;
                AcadApp.Idle += OnIdle;
            }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Unhooking first and clearing the flag means a Set call during this handler schedules
            // a fresh idle pass instead of being lost.
            AcadApp.Idle -= OnIdle;
            _pending = false;
            try
            {
                // The comparison skips writing a value that is already current.
                if (AcadApp.DocumentManager.DocumentActivationEnabled != _targetState)
                {
                    AcadApp.DocumentManager.DocumentActivationEnabled = _targetState;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // The setting cannot always be changed; ignore the failure.
            }
        }
    }
}
