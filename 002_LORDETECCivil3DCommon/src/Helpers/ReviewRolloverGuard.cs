using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LORDETEC.Civil3D.Common.Loggers;

namespace LORDETEC.Civil3D.Common.Helpers
{
    // Turns the highlights that chase the cursor off for the length of a
    // review session and hands each one's captured value back when the
    // session ends.
    //
    //   ROLLOVERTIPS     - rollover tooltips on hovered entities.
    //   SELECTIONPREVIEW - selection preview highlighting on hover.
    public static class ReviewRolloverGuard
    {
        private static readonly GradingFeatureLinesLogger _logger =
            GradingFeatureLinesLogger.Instance;
        private static readonly object _gate = new object();
        private static readonly string[] Variables = { "ROLLOVERTIPS", "SELECTIONPREVIEW" };

        // null = not suppressed, otherwise the value each variable held.
        private static Dictionary<string, object> _captured;

        // Where the captured values are recorded for the life of a suppression,
        // so that the next plugin load can put them back if this process never
        // gets to.
        private static string SidecarPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORDETEC", "Civil3D", "review-rollover-suppressed.txt");

        // Call once at plugin load: if the previous host session was killed while
        // suppressed, the captured values are still on disk and nothing else will
        // ever return them.
        public static void RestoreAfterCrashedSession()
        {
            string path = SidecarPath;
            try
            {
                // No sidecar means the last session ended normally or never suppressed anything.
                if (!File.Exists(path)) return;

                var restored = new Dictionary<string, object>();
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Lines without a name before the equals sign are skipped rather than failing
                    // the whole restore.
                    if (eq <= 0) continue;
                    string name = line.Substring(0, eq);
                    string textValue = line.Substring(eq + 1);
                    try
                    {
                        // The current value is read only for its type; a variable the host no
                        // longer reports is left alone.
                        object current = Application.GetSystemVariable(name);
                        if (current == null) continue;
                        // The sidecar carries the number; the type the variable
                        // holds now is the one it is written back with.
                        object value = Convert.ChangeType(
                            int.Parse(textValue, System.Globalization.CultureInfo.InvariantCulture),
                            current.GetType());
                        Application.SetSystemVariable(name, value);
                        restored[name] = value;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("ReviewRolloverGuard.RestoreAfterCrashedSession",
                            "Could not restore " + name, ex);
                    }
                }

                // Deleted even if some lines failed, so a bad entry cannot be retried on every
                // load.
                File.Delete(path);
                _logger.LogOperation(
                    "ReviewRolloverGuard.RestoreAfterCrashedSession",
                    "Restored rollover settings left suppressed by a crashed review session",
                    restored);
            }
            catch (Exception ex)
            {
                // Any failure here is logged and swallowed so plugin load carries on.
                _logger.LogError("ReviewRolloverGuard.RestoreAfterCrashedSession",
                    "Sidecar handling failed", ex);
            }
        }

        private static void WriteSidecar(Dictionary<string, object> captured)
        {
            try
            {
                string path = SidecarPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var lines = new List<string>();
                // Each value is stored as an invariant-culture integer, for example
                // SELECTIONPREVIEW=3, which is what the restore parses back.
                foreach (var kv in captured)
                    lines.Add(kv.Key + "=" + Convert.ToInt32(kv.Value, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Overwrites any earlier file, so only the latest captured values survive.
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                _logger.LogError("ReviewRolloverGuard.WriteSidecar",
                    "Could not write the rollover sidecar", ex);
            }
        }

        private static void DeleteSidecar()
        {
            try
            {
                string path = SidecarPath;
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                _logger.LogError("ReviewRolloverGuard.DeleteSidecar",
                    "Could not delete the rollover sidecar", ex);
            }
        }

        public static bool IsSuppressed
        {
            get
            {
                lock (_gate)
                    return _captured != null;
            }
        }

        public static void Suppress()
        {
            lock (_gate)
            {
                // A second call while suppressed keeps the first capture; capturing again would
                // record the zeros as the user's values.
                if (_captured != null) return;

                var captured = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string name in Variables)
                {
                    try
                    {
                        object value = Application.GetSystemVariable(name);
                        // A variable that reads back null is neither captured nor changed.
                        if (value == null) continue;
                        captured[name] = value;
                        // Zero is written with the variable's own type, since the host may reject
                        // a value of another numeric type.
                        Application.SetSystemVariable(name, Convert.ChangeType(0, value.GetType()));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("ReviewRolloverGuard.Suppress",
                            "Could not turn off " + name, ex);
                    }
                }

                // Set even when every variable failed, so an empty capture still counts as
                // suppressed until Restore.
                _captured = captured;

                // Now, while the values are known, so that a future load of this
                // plugin can give them back if this process never gets to.
                WriteSidecar(captured);

                _logger.LogOperation(
                    "ReviewRolloverGuard.Suppress",
                    "Rollover highlighting off for the review session",
                    new Dictionary<string, object>(captured));
            }
        }

        public static void Restore()
        {
            Dictionary<string, object> snapshot;
            lock (_gate)
            {
                // Taken and cleared under the lock so concurrent Restore calls put the values back
                // only once.
                snapshot = _captured;
                _captured = null;
            }
            if (snapshot == null) return;

            foreach (var kv in snapshot)
            {
                try
                {
                    // Writes back the original objects, so each variable gets the type it had when
                    // captured.
                    Application.SetSystemVariable(kv.Key, kv.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogError("ReviewRolloverGuard.Restore",
                        "Could not restore " + kv.Key, ex);
                }
            }

            // The session is over; a stale sidecar would make the next load undo
            // the user's own rollover setting.
            DeleteSidecar();

            _logger.LogOperation(
                "ReviewRolloverGuard.Restore",
                "Rollover highlighting restored after the review session",
                new Dictionary<string, object>(snapshot));
        }
    }
}
