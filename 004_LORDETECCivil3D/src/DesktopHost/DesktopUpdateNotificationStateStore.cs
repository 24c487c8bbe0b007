using System;
using System.IO;
using LORDETEC.Civil3D.Common.Configuration;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.DesktopHost
{
    /// <summary>
    /// Remembers the last update version the user was told about, so a silent check announces each
    /// version once across restarts.
    /// </summary>
    internal static class DesktopUpdateNotificationStateStore
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// True when the version had not been announced yet (it is recorded now); false when it
        /// was, or when the version is blank.
        /// </summary>
        internal static bool TryMarkNotifiedVersion(string version, string statePath)
        {
            if (string.IsNullOrWhiteSpace(version))
                return false;

            statePath = statePath ?? DesktopHostPaths.GetUpdateNotificationStatePath();
            lock (Sync)
            {
                var state = Load(statePath);
                if (string.Equals(state.NotifiedVersion, version.Trim(), StringComparison.OrdinalIgnoreCase))
                    return false;

                state.NotifiedVersion = version.Trim();
                state.NotifiedAtUtc = DateTime.UtcNow;
                File.WriteAllText(statePath, JsonConvert.SerializeObject(state, Formatting.Indented));
                return true;
            }
        }

        private static NotificationState Load(string statePath)
        {
            try
            {
                return File.Exists(statePath)
                    ? JsonConvert.DeserializeObject<NotificationState>(File.ReadAllText(statePath)) ?? new NotificationState()
                    : new NotificationState();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                return new NotificationState();
            }
        }

        private sealed class NotificationState
        {
            public string NotifiedVersion { get; set; }
            public DateTime NotifiedAtUtc { get; set; }
        }
    }
}
