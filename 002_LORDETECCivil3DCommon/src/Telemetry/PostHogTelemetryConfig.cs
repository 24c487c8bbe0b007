/*
 * Builds the telemetry settings in three layers. Defaults come first, from the property
 * initializers and a per-user queue file path. Values from a JSON settings file under the roaming
 * application data folder come next, and environment variables override both. After layering,
 * telemetry is forced off when no API key is present, and a blank host falls back to the default.
 * Each environment setting is read under two names, and the first non-blank one wins. Values that
 * fail to parse leave the earlier layer's value in place instead of throwing.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Telemetry
{
    public class PostHogTelemetryConfig
    {
        private const string DefaultHost = "https://us.i.posthog.com";
        private const int DefaultMaxQueueSize = 500;

        public bool Enabled { get; set; }
        public bool FeatureFlagsEnabled { get; set; } = true;
        public string ApiKey { get; set; }
        public string Host { get; set; } = DefaultHost;
        /// <summary>
        /// The lower bound of 10 is applied only when the size is loaded from settings or the
        /// environment; the setter itself accepts any value.
        /// </summary>
        public int MaxQueueSize { get; set; } = DefaultMaxQueueSize;
        public string DiskQueuePath { get; set; }
        public bool EnableDiskFallback { get; set; } = true;

        /// <summary>
        /// Layers are applied in a fixed order: defaults, then the settings file, then the
        /// environment. Each later layer overwrites only the fields it actually supplies.
        /// </summary>
        public static PostHogTelemetryConfig Load()
        {
            var config = new PostHogTelemetryConfig
            {
                DiskQueuePath = BuildDefaultQueuePath()
            };

            // App settings (primary surface for this shared Civil 3D config)
            TryApplyFromAppSettings(config);

            // Explicit environment overrides win (dev/ops utility)
            var pluginEnabled = GetEnvValue("POSTHOG_PLUGIN_TELEMETRY_ENABLED", "CFB_POSTHOG_PLUGIN_TELEMETRY_ENABLED");
            // Only text that bool.TryParse accepts ("true" or "false" in any case) takes effect.
            // Anything else keeps the value from the settings file.
            if (!string.IsNullOrWhiteSpace(pluginEnabled) &&
                bool.TryParse(pluginEnabled, out var parsedEnabled))
            {
                config.Enabled = parsedEnabled;
            }

            var flagsEnabled = GetEnvValue("POSTHOG_PLUGIN_FEATURE_FLAGS_ENABLED", "CFB_POSTHOG_PLUGIN_FEATURE_FLAGS_ENABLED");
            if (!string.IsNullOrWhiteSpace(flagsEnabled) &&
                bool.TryParse(flagsEnabled, out var parsedFlags))
            {
                config.FeatureFlagsEnabled = parsedFlags;
            }

            var apiKey = GetEnvValue("POSTHOG_API_KEY", "CFB_POSTHOG_API_KEY");
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // Keys and hosts from the environment are trimmed. Those from the settings file
                // are not, so a whitespace-only key from the file still ends up disabling
                // telemetry below.
                config.ApiKey = apiKey.Trim();
            }

            var host = GetEnvValue("POSTHOG_HOST", "CFB_POSTHOG_HOST");
            if (!string.IsNullOrWhiteSpace(host))
            {
                config.Host = host.Trim();
            }

            var maxQueue = GetEnvValue("POSTHOG_PLUGIN_MAX_QUEUE", "CFB_POSTHOG_PLUGIN_MAX_QUEUE");
            if (!string.IsNullOrWhiteSpace(maxQueue) &&
                int.TryParse(maxQueue, out var parsedQueue))
            {
                // Clamped upward only. For example, "3" and "-5" both become 10, while "800" stays
                // 800. Non-numeric text is ignored.
                config.MaxQueueSize = Math.Max(10, parsedQueue);
            }

            var queueFallback = GetEnvValue("POSTHOG_PLUGIN_DISK_FALLBACK", "CFB_POSTHOG_PLUGIN_DISK_FALLBACK");
            if (!string.IsNullOrWhiteSpace(queueFallback) &&
                bool.TryParse(queueFallback, out var parsedQueueFallback))
            {
                config.EnableDiskFallback = parsedQueueFallback;
            }

            // This runs after every layer, so a key from either source counts. An explicit enable
            // flag cannot switch telemetry on when no key exists.
            if (string.IsNullOrWhiteSpace(config.ApiKey))
            {
                config.Enabled = false;
            }

            // Covers "Host" set to an empty string or to JSON null in the settings file, because
            // both arrive here as "".
            if (string.IsNullOrWhiteSpace(config.Host))
            {
                config.Host = DefaultHost;
            }

            return config;
        }

        /// <summary>
        /// A whitespace-only primary value counts as unset. The secondary value is returned as is,
        /// even if blank, which is why every caller checks again with IsNullOrWhiteSpace.
        /// </summary>
        private static string GetEnvValue(string primaryName, string secondaryName)
        {
            var primary = Environment.GetEnvironmentVariable(primaryName);
            if (!string.IsNullOrWhiteSpace(primary))
            {
                return primary;
            }

            if (string.IsNullOrWhiteSpace(secondaryName))
            {
                return null;
            }

            return Environment.GetEnvironmentVariable(secondaryName);
        }

        /// <summary>
        /// Any exception is swallowed, such as an unreadable file, malformed JSON, or a
        /// "PostHogConfig" that is not an object. Fields assigned before the failure keep their new
        /// values.
        /// </summary>
        private static void TryApplyFromAppSettings(PostHogTelemetryConfig config)
        {
            try
            {
                var appSettingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Autodesk",
                    "ApplicationPlugins",
                    "AutograderTools.bundle",
                    "appsettings.json");

                if (!File.Exists(appSettingsPath))
                {
                    return;
                }

                var root = JObject.Parse(File.ReadAllText(appSettingsPath));
                var posthog = root["PostHogConfig"];
                if (posthog == null)
                {
                    return;
                }

                // A JSON boolean's ToString gives "True" or "False", which TryParse accepts. A
                // missing key yields null, so TryParse fails and the setting is left alone.
                if (bool.TryParse(posthog["PluginTelemetryEnabled"]?.ToString(), out var enabled))
                {
                    config.Enabled = enabled;
                }

                if (bool.TryParse(posthog["FeatureFlagsEnabled"]?.ToString(), out var flagsEnabled))
                {
                    config.FeatureFlagsEnabled = flagsEnabled;
                }

                var apiKey = posthog["ApiKey"];
                if (apiKey != null)
                {
                    // A JSON null token is not a C# null, so it passes this check and sets the key
                    // to "". Load then disables telemetry.
                    config.ApiKey = apiKey.ToString();
                }

                var host = posthog["Host"];
                if (host != null)
                {
                    config.Host = host.ToString();
                }

                if (int.TryParse(posthog["MaxQueueSize"]?.ToString(), out var maxQueue))
                {
                    config.MaxQueueSize = Math.Max(10, maxQueue);
                }

                if (bool.TryParse(posthog["EnableDiskFallback"]?.ToString(), out var diskFallback))
                {
                    config.EnableDiskFallback = diskFallback;
                }
            }
            catch
            {
                // best effort only
            }
        }

        /// <summary>
        /// Creating the directory is a side effect of building the default path. If that fails, the
        /// bare file name is returned, which resolves against the process's current directory.
        /// </summary>
        private static string BuildDefaultQueuePath()
        {
            try
            {
                var appDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AutograderTools",
                    "Telemetry");
                Directory.CreateDirectory(appDataFolder);
                return Path.Combine(appDataFolder, "PostHogQueue.jsonl");
            }
            catch
            {
                return "PostHogQueue.jsonl";
            }
        }
    }
}
