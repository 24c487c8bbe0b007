using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Stops Civil 3D's rollover highlighting - the hover highlight on objects, and its tooltips -
    /// for the duration of a review session.
    /// </summary>
    /// <remarks>
    /// Two system variables are switched off while suppressed:
    ///     ROLLOVERTIPS     - the rollover highlight and tooltip under the cursor.
    ///     SELECTIONPREVIEW - the selection preview under the cursor.
    /// Their previous values are remembered and put back by <see cref="Restore"/>.
    /// </remarks>
    public static class ReviewRolloverGuard
    {
        /// <summary>
        /// Shared with the rest of the add-in; every suppress, restore and crash recovery is logged
        /// here so a stuck variable can be traced.
        /// </summary>
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;
        private static readonly object _gate = new object();
        /// <summary>
        /// Order is the order of capture and of sidecar lines; restore follows the captured
        /// dictionary, not this array.
        /// </summary>
        private static readonly string[] Variables = { "ROLLOVERTIPS", "SELECTIONPREVIEW" };

        /// <summary>
        /// Null means not suppressed; a non-null but empty dictionary still counts as suppressed,
        /// for example when neither variable could be read.
        /// </summary>
        private static Dictionary<string, object>? _captured;

        // A marker written while the rollover is off, so that the variables do not stay off if a review
        // session dies without restoring them. Read at the next load; see RestoreAfterCrashedSession().
        private static string SidecarPath => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "LORDETEC", "Civil3D", "review-rollover-suppressed.txt");

        /// <summary>
        /// A session killed while suppressed leaves ROLLOVERTIPS / SELECTIONPREVIEW at 0. When the marker
        /// file is present, the values it recorded are put back and the marker is deleted.
        /// </summary>
        public static void RestoreAfterCrashedSession()
        {
            string sidecar = SidecarPath;
            try
            {
                if (!File.Exists(sidecar))
                {
                    return;
                }
                var restored = new Dictionary<string, object>();
                foreach (string line in File.ReadAllLines(sidecar))
                {
                    int split = line.IndexOf('=');
                    // Skips blank or malformed lines and lines starting with '=', which would give
                    // an empty variable name.
                    if (split <= 0)
                    {
                        continue;
                    }
                    string name = line.Substring(0, split);
                    string raw = line.Substring(split + 1);
                    try
                    {
                        // Reading the current value first gives the runtime type the variable
                        // expects, so the stored integer can be converted to it.
                        object? current = Application.GetSystemVariable(name);
                        if (current is null)
                        {
                            continue;
                        }

                        // The sidecar holds plain integers written with the invariant culture, so
                        // they are parsed the same way regardless of the designer's locale.
                        object restoredValue = Convert.ChangeType(int.Parse(raw, CultureInfo.InvariantCulture), current.GetType());
                        Application.SetSystemVariable(name, restoredValue);
                        restored[name] = restoredValue;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("ReviewRolloverGuard.RestoreAfterCrashedSession", $"Could not restore {name}", ex);
                    }
                }
                // Deleted even when some lines failed, so one bad entry cannot make every later
                // load retry it.
                File.Delete(sidecar);
                _logger.LogOperation("ReviewRolloverGuard.RestoreAfterCrashedSession",
                    "Restored rollover settings left suppressed by a crashed review session", restored);
            }
            catch (Exception ex)
            {
                _logger.LogError("ReviewRolloverGuard.RestoreAfterCrashedSession", "Sidecar handling failed", ex);
            }
        }

        private static void WriteSidecar(Dictionary<string, object> captured)
        {
            try
            {
                string sidecar = SidecarPath;
                Directory.CreateDirectory(Path.GetDirectoryName(sidecar)!);
                var lines = new List<string>();
                foreach (KeyValuePair<string, object> pair in captured)
                {
                    // Values are written as integers only; a non-integer variable value would
                    // throw here and leave no marker at all.
                    lines.Add($"{pair.Key}={Convert.ToInt32(pair.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)}");
                }
                // Overwrites any earlier marker, so at most one session's values are on disk.
                File.WriteAllLines(sidecar, lines);
            }
            catch (Exception ex)
            {
                _logger.LogError("ReviewRolloverGuard.WriteSidecar", "Could not write the rollover sidecar", ex);
            }
        }

        private static void DeleteSidecar()
        {
            try
            {
                string sidecar = SidecarPath;
                if (File.Exists(sidecar))
                {
                    File.Delete(sidecar);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("ReviewRolloverGuard.DeleteSidecar", "Could not delete the rollover sidecar", ex);
            }
        }

        /// <summary>True while a suppression is in effect.</summary>
        public static bool IsSuppressed
        {
            get { lock (_gate) { return _captured is not null; } }
        }

        /// <summary>
        /// Turns the hover effects off and remembers what the designer had them set to.
        /// Idempotent: a second call while already suppressed is a no-op, so the original values - not the
        /// already-zeroed ones - are what is restored.
        ///
        /// Capture and write happen under one lock, so a concurrent <see cref="Restore"/> cannot leave the
        /// variables off with no captured values to restore.
        /// </summary>
        public static void Suppress()
        {
            lock (_gate)
            {
                // Returning early keeps the first captured values; capturing again would record
                // the zeros this method just set.
                if (_captured is not null)
                {
                    return;
                }

                var captured = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in Variables)
                {
                    try
                    {
                        object? current = Application.GetSystemVariable(name);
                        if (current is null)
                        {
                            continue;
                        }
                        // Captured before being set to 0, so a variable that fails to switch off
                        // is still put back to the value it had.
                        captured[name] = current;
                        // Zero is converted to the variable's own type, since the host rejects a
                        // value of the wrong type.
                        Application.SetSystemVariable(name, Convert.ChangeType(0, current.GetType()));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("ReviewRolloverGuard.Suppress", $"Could not turn off {name}", ex);
                    }
                }

                _captured = captured;
                // Written after the variables are off; a crash between the two leaves them off
                // with no marker to recover from.
                WriteSidecar(captured);
                _logger.LogOperation("ReviewRolloverGuard.Suppress",
                    "Rollover highlighting off for the review session", new Dictionary<string, object>(captured));
            }
        }

        /// <summary>Puts back whatever <see cref="Suppress"/> took away. A no-op when it is not suppressed.</summary>
        public static void Restore()
        {
            Dictionary<string, object>? captured;
            // The swap to null happens under the lock so two concurrent Restore calls cannot both
            // put the values back.
            lock (_gate)
            {
                captured = _captured;
                _captured = null;
            }
            if (captured is null)
            {
                return;
            }

            foreach (KeyValuePair<string, object> pair in captured)
            {
                try
                {
                    // Runs outside the lock, so a Suppress arriving now may capture values that
                    // are not yet restored.
                    Application.SetSystemVariable(pair.Key, pair.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogError("ReviewRolloverGuard.Restore", $"Could not restore {pair.Key}", ex);
                }
            }
            // Deleted even if a variable failed to restore, so the next load will not retry it.
            DeleteSidecar();
            _logger.LogOperation("ReviewRolloverGuard.Restore",
                "Rollover highlighting restored after the review session", new Dictionary<string, object>(captured));
        }
    }
}
