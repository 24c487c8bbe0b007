/*
 * Builds one shared set of environment settings (front-end URLs, API URLs, environment type,
 * version and pre-release flag) when the class is first used, then answers URL queries from them.
 * The constructor starts from built-in defaults and overlays version.json and then
 * appsettings.json, both read from the user's application-data plugin folder; if neither file
 * supplies a version, it falls back to the assembly version. GetUrl and GetApiUrl pick a URL in
 * priority order: overrides first, then the environment type. In Development, a local-frontend
 * flag file owned by a live process, or an attached debugger, switches to the local URLs. Every
 * failure is logged through SafeLog and swallowed, so callers get defaults rather than exceptions.
 */
using System;
using System.IO;
using System.Reflection;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.Common.Environments
{
    /// <summary>
    /// Manages environment configurations and settings
    /// </summary>
    public class EnvironmentManager
    {

        /// <summary>
        /// Front-end and API base URLs for each environment. Each starts from its Default* constant
        /// and is replaced only by a non-empty value from appsettings.json.
        /// </summary>
        private readonly string _prodUrl;
        private readonly string _stagingUrl;
        private readonly string _devUrl;
        private readonly string _localUrl;
        private readonly string _previewUrl;
        private readonly string _prodApiUrl;
        private readonly string _stagingApiUrl;
        private readonly string _devApiUrl;
        private readonly string _localApiUrl;
        /// <summary>
        /// Set to Unspecified in the constructor. The compile-time branches in EnvironmentType,
        /// GetUrl and GetApiUrl run only when it holds another value.
        /// </summary>
        private readonly CompileTimeEnvironmentTarget _compileTimeTarget;
        /// <summary>
        /// Chosen from version.json first. appsettings.json supplies it only when version.json is
        /// absent, and Development is used if neither supplies it.
        /// </summary>
        private readonly EnvironmentType _environmentType;
        /// <summary>
        /// The initial "1.0.0" also acts as a marker: the constructor takes the assembly version
        /// only while the value still equals it.
        /// </summary>
        private readonly string _version;
        private readonly bool _isPreRelease;
        /// <summary>
        /// Built-in fallbacks. They stay in effect for any URL that appsettings.json leaves missing
        /// or empty, or when reading the file fails.
        /// </summary>
        private static readonly string DefaultProdUrl = "https://app.lordetec.example/";
        private static readonly string DefaultStagingUrl = "https://app-staging.lordetec.example/";
        private static readonly string DefaultDevUrl = "https://app-dev.lordetec.example/";
        private static readonly string DefaultLocalUrl = "https://localhost:8888/";
        private static readonly string DefaultProdApiUrl = "https://api.lordetec.example/";
        private static readonly string DefaultStagingApiUrl = "https://api-staging.lordetec.example/";
        private static readonly string DefaultDevApiUrl = "https://api-dev.lordetec.example/";
        private static readonly string DefaultLocalApiUrl = "http://localhost:8000/";

        // Singleton instance
        private static readonly EnvironmentManager _instance = new EnvironmentManager();

        /// <summary>
        /// Determines if the application is running in development mode by checking if a debugger is attached.
        /// </summary>
        private bool? _isDevelopment => System.Diagnostics.Debugger.IsAttached;

        /// <summary>
        /// Runs once, through the static _instance initializer, so the settings files are read when
        /// the class is first touched. Later edits to them take effect only in a new process.
        /// </summary>
        private EnvironmentManager()
        {
            _compileTimeTarget = CompileTimeEnvironmentTarget.Unspecified;
            // Initialize with the hardcoded default values
            _prodUrl = DefaultProdUrl;
            _stagingUrl = DefaultStagingUrl;
            _devUrl = DefaultDevUrl;
            _localUrl = DefaultLocalUrl;
            // An empty preview URL means "no override". GetUrl and GetApiUrl check it with
            // IsNullOrEmpty before any other environment logic.
            _previewUrl = string.Empty;
            _prodApiUrl = DefaultProdApiUrl;
            _stagingApiUrl = DefaultStagingApiUrl;
            _devApiUrl = DefaultDevApiUrl;
            _localApiUrl = DefaultLocalApiUrl;
            _environmentType = EnvironmentType.Development;
            _version = "1.0.0";
            _isPreRelease = false;

            // Catches failures outside the per-file handlers, such as resolving the folder path.
            // The fields then keep whatever values were set before the failure.
            try
            {
                var appPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Autodesk\ApplicationPlugins\AutograderTools.bundle");

                // First, try to read from version.json which has precedence over appsettings.json
                var versionPath = Path.Combine(appPath, @"version.json");
                // The file's existence is checked again further down. Its presence alone is enough
                // to lock appsettings.json out of version, pre-release and environment type, even
                // if it lacks those keys.
                if (File.Exists(versionPath))
                {
                    try
                    {
                        var versionJson = File.ReadAllText(versionPath);
                        // Parsed into a dynamic object, so a missing key reads as null rather than
                        // throwing. A key with an unexpected type can throw, which the catch below
                        // logs.
                        dynamic versionConfig = JsonConvert.DeserializeObject(versionJson);

                        if (versionConfig != null)
                        {
                            // Extract version and pre-release flag
                            string version = versionConfig.version?.ToString();
                            // A nullable bool, so an absent key leaves the default false untouched
                            // instead of forcing it.
                            bool? isPreRelease = versionConfig.isPreRelease;

                            // Extract environment type if available
                            string envType = versionConfig.environmentType?.ToString();

                            // Update properties if values are available
                            if (!string.IsNullOrEmpty(version))
                            {
                                _version = version;
                                SafeLog($"[ENV] Version set from version.json: {_version}");
                            }

                            if (isPreRelease.HasValue)
                            {
                                _isPreRelease = isPreRelease.Value;
                                SafeLog($"[ENV] Pre-release flag set from version.json: {_isPreRelease}");
                            }

                            // The parse ignores case, so "production" and "PRODUCTION" both match.
                            // Enum.TryParse also accepts numeric strings. A number outside the
                            // defined members gives a value that GetUrl and GetApiUrl route to
                            // their default (dev) branch.
                            if (!string.IsNullOrEmpty(envType) &&
                                Enum.TryParse<EnvironmentType>(envType, true, out var parsedEnvType))
                            {
                                _environmentType = parsedEnvType;
                                SafeLog($"[ENV] Environment type set from version.json: {_environmentType}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SafeLog($"[ENV] Error reading version.json: {ex.Message}");
                    }
                }

                // Then try to load from appsettings.json
                var configPath = Path.Combine(appPath, @"appsettings.json");
                if (File.Exists(configPath))
                {
                    try
                    {
                        var jsonContent = File.ReadAllText(configPath);
                        dynamic config = JsonConvert.DeserializeObject(jsonContent);

                        // A file without an AppSettings object is still reported as loaded below.
                        // Nothing is overridden in that case.
                        if (config?.AppSettings != null)
                        {
                            // Read URLs directly from the appsettings.json file
                            string prodUrl = config.AppSettings.ProdUrl?.ToString();
                            string stagingUrl = config.AppSettings.StagingUrl?.ToString();
                            string devUrl = config.AppSettings.DevUrl?.ToString();
                            string localUrl = config.AppSettings.LocalUrl?.ToString();
                            string previewUrl = config.AppSettings.PreviewUrl?.ToString();
                            string prodApiUrl = config.AppSettings.ProdApiUrl?.ToString();
                            string stagingApiUrl = config.AppSettings.StagingApiUrl?.ToString();
                            string devApiUrl = config.AppSettings.DevApiUrl?.ToString();
                            string localApiUrl = config.AppSettings.LocalApiUrl?.ToString();

                            // Extract version from appsettings.json only if not already set from version.json
                            string version = config.AppSettings.Version?.ToString();

                            // Extract pre-release flag from appsettings.json only if not already set from version.json
                            string isPreReleaseStr = config.AppSettings.IsPreRelease?.ToString();

                            // Extract environment type from appsettings.json only if version.json doesn't exist
                            string environmentTypeStr = config.AppSettings.EnvironmentType?.ToString();
                            // The environment type, version and pre-release values here are used
                            // only when version.json does not exist. Example: version.json holds
                            // only isPreRelease. Then an AppSettings Version of "2.0.0" is
                            // ignored, and the version stays "1.0.0", because the assembly
                            // fallback below is skipped too.
                            if (!File.Exists(versionPath) && !string.IsNullOrEmpty(environmentTypeStr) && 
                                Enum.TryParse<EnvironmentType>(environmentTypeStr, true, out var envType))
                            {
                                _environmentType = envType; // Fallback if version.json doesn't exist
                            }

                            // Update the values if they exist in the config (only override hardcoded values)
                            if (!string.IsNullOrEmpty(prodUrl))
                                _prodUrl = prodUrl;

                            // Each URL override is independent, so a file can change just one
                            // environment. Setting PreviewUrl to a non-empty value redirects both
                            // GetUrl and GetApiUrl to the preview.
                            if (!string.IsNullOrEmpty(stagingUrl))
                                _stagingUrl = stagingUrl;

                            if (!string.IsNullOrEmpty(devUrl))
                                _devUrl = devUrl;

                            if (!string.IsNullOrEmpty(localUrl))
                                _localUrl = localUrl;

                            if (!string.IsNullOrEmpty(previewUrl))
                                _previewUrl = previewUrl;

                            if (!string.IsNullOrEmpty(prodApiUrl))
                                _prodApiUrl = prodApiUrl;

                            if (!string.IsNullOrEmpty(stagingApiUrl))
                                _stagingApiUrl = stagingApiUrl;

                            if (!string.IsNullOrEmpty(devApiUrl))
                                _devApiUrl = devApiUrl;

                            if (!string.IsNullOrEmpty(localApiUrl))
                                _localApiUrl = localApiUrl;

                            // Update version if available from appsettings.json only if version.json doesn't exist
                            if (!File.Exists(versionPath) && !string.IsNullOrEmpty(version))
                            {
                                // Any non-empty string is accepted as the version, with no format
                                // check.
                                _version = version;
                            }

                            // Update pre-release flag if available from appsettings.json only if version.json doesn't exist
                            if (!File.Exists(versionPath) && !string.IsNullOrEmpty(isPreReleaseStr) && bool.TryParse(isPreReleaseStr, out bool parsedIsPreRelease))
                            {
                                // Unlike version.json, this value arrives as text and must parse
                                // as a bool ("true"/"false", any case). Anything else keeps the
                                // current flag.
                                _isPreRelease = parsedIsPreRelease;
                            }
                        }
                        SafeLog($"[ENV] Successfully loaded configuration from {configPath}"); // Do not log config contents here - file is read from user dir and can be manipulated by attacker
                    }
                    catch (Exception ex)
                    {
                        SafeLog($"[ENV] Error parsing appsettings.json, using default URLs: {ex.Message}");
                    }
                }
                else
                {
                    // A missing file is not an error; all URLs keep the built-in defaults.
                    SafeLog($"[ENV] appsettings.json not found at {configPath}, using default URLs");
                }

                // If we still have the default version and version.json doesn't exist, try to get it from the assembly
                if (_version == "1.0.0" && !File.Exists(versionPath))
                {
                    try
                    {
                        // Reached only when no file set a version (or one set it to exactly
                        // "1.0.0") and version.json does not exist.
                        Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
                        if (assemblyVersion != null)
                        {
                            _version = $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
                            SafeLog($"[ENV] Version set from assembly: {_version}");
                        }
                    }
                    catch (Exception ex)
                    {
                        SafeLog($"[ENV] Error getting version from assembly: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // If anything goes wrong, we'll use the hardcoded values we already initialized with
                SafeLog($"[ENV] Failed to initialize environment, using default URLs", ex);
            }

            // Compares the value set at the top of the constructor, so this logs only if that
            // assignment is changed.
            if (_compileTimeTarget != CompileTimeEnvironmentTarget.Unspecified)
            {
                SafeLog($"[ENV] Build configuration target: {_compileTimeTarget}");
            }
        }

        /// <summary>
        /// Logs a message via WebView2InitLogger singleton, swallowing any logging failure.
        /// </summary>
        private static void SafeLog(string message, Exception ex = null)
        {
            // Logging must never break construction or URL resolution. A null logger instance is
            // skipped, and any exception from the logger is discarded.
            try
            {
                WebView2InitLogger.Instance?.LogMessage(message, ex);
            }
            catch { }
        }

        /// <summary>
        /// Get the singleton instance
        /// </summary>
        public static EnvironmentManager Instance => _instance;

        /// <summary>
        /// Get the current environment type from the compile-time target, version.json or appsettings.json.
        /// </summary>
        public EnvironmentType EnvironmentType
        {
            // A compile-time target outranks the configured type. Its mapping folds both Local and
            // Dev into Development.
            get
            {
                if (_compileTimeTarget != CompileTimeEnvironmentTarget.Unspecified)
                {
                    return MapCompileTimeTargetToEnvironmentType(_compileTimeTarget);
                }

                return _environmentType;
            }
        }

        /// <summary>
        /// Get the version number from version.json
        /// </summary>
        public string Version => _version;

        /// <summary>
        /// Get whether this is a pre-release version
        /// </summary>
        public bool IsPreRelease => _isPreRelease;

        /// <summary>
        /// Get formatted version string for display
        /// </summary>
        public string VersionDisplay => $"v{_version}{(_isPreRelease ? " (Pre-release)" : "")}";

        /// <summary>
        /// Get whether the application is running in development mode (debugger attached)
        /// </summary>
        public bool IsDevelopment
        {
            get
            {
                // Reads the debugger state fresh on each call, so attaching or detaching a
                // debugger changes the answer and the URL chosen. The call also writes a log line
                // each time.
                string environment = _isDevelopment.Value ? "development" : "production";
                SafeLog($"[ENV] Running in {environment} mode (RELEASE build)");
                return _isDevelopment.Value;
            }
        }

        /// <summary>
        /// Gets the URL for the current environment
        /// </summary>
        public string GetUrl()
        {
            // E2E override takes priority (for testing against local frontend)
            var e2eUrl = System.Environment.GetEnvironmentVariable("CFB_E2E_FRONTEND_URL");
            // Whitespace-only values are ignored. A set variable outranks the preview URL, the
            // compile-time target and the environment type, and it does not affect GetApiUrl.
            if (!string.IsNullOrWhiteSpace(e2eUrl))
            {
                SafeLog($"[ENV] E2E frontend URL override active: {e2eUrl}");
                return e2eUrl;
            }

            // The preview URL comes only from appsettings.json and outranks everything but the
            // environment variable.
            if (!string.IsNullOrEmpty(_previewUrl))
            {
                SafeLog($"[ENV] PreviewUrl override active: {_previewUrl}");
                return _previewUrl;
            }

            string url;
            // Unknown targets fall back to the dev URL, matching the default branch of the
            // environment-type switch.
            if (_compileTimeTarget != CompileTimeEnvironmentTarget.Unspecified)
            {
                url = _compileTimeTarget switch
                {
                    CompileTimeEnvironmentTarget.Local => _localUrl,
                    CompileTimeEnvironmentTarget.Dev => _devUrl,
                    CompileTimeEnvironmentTarget.Staging => _stagingUrl,
                    CompileTimeEnvironmentTarget.Production => _prodUrl,
                    _ => _devUrl
                };

                SafeLog($"[ENV] Compile-time configuration {_compileTimeTarget}: {url}");
                return url;
            }

            // A value from outside the defined members, possible through numeric parsing, lands in
            // the default case and gets the dev URL.
            switch (_environmentType)
            {
                case EnvironmentType.Production:
                    url = _prodUrl;
                    break;
                case EnvironmentType.Staging:
                    url = _stagingUrl;
                    break;
                case EnvironmentType.Development:
                    // Returns early, so the local override is logged differently and skips the
                    // debugger check below.
                    if (ShouldUseLocalFrontendOverride())
                    {
                        url = _localUrl;
                        SafeLog($"[ENV] Local frontend override active: {url}");
                        return url;
                    }
                    // In Development, use local if debugging, otherwise use standard dev URL
                    url = IsDevelopment ? _localUrl : _devUrl;
                    // Debugger attached gives the local URL; otherwise the dev URL. Either way the
                    // choice is logged after the switch.
                    break;
                default:
                    url = _devUrl;
                    break;
            }

            SafeLog($"[ENV] Using URL for {_environmentType}: {url}");
            return url;
        }

        /// <summary>
        /// Gets the API URL for the current environment
        /// </summary>
        public string GetApiUrl()
        {
            // The API URL is derived from the preview front-end URL. If the resolver yields null
            // or empty, resolution falls through to the normal rules instead of failing.
            if (!string.IsNullOrEmpty(_previewUrl))
            {
                var previewApiUrl = Auth.AuthApiUrlResolver.ResolveApiBaseUrl(_previewUrl);
                if (!string.IsNullOrEmpty(previewApiUrl))
                {
                    SafeLog($"[ENV] Preview API URL resolved from PreviewUrl: {previewApiUrl}");
                    return previewApiUrl;
                }
            }

            string apiUrl;
            if (_compileTimeTarget != CompileTimeEnvironmentTarget.Unspecified)
            {
                apiUrl = _compileTimeTarget switch
                {
                    CompileTimeEnvironmentTarget.Local => _localApiUrl,
                    CompileTimeEnvironmentTarget.Dev => _devApiUrl,
                    CompileTimeEnvironmentTarget.Staging => _stagingApiUrl,
                    CompileTimeEnvironmentTarget.Production => _prodApiUrl,
                    _ => _devApiUrl
                };

                SafeLog($"[ENV] Compile-time API configuration {_compileTimeTarget}: {apiUrl}");
                return apiUrl;
            }

            // Mirrors GetUrl's rules for API URLs, so a front end and its API are chosen by the
            // same conditions, apart from the environment-variable override.
            switch (_environmentType)
            {
                case EnvironmentType.Production:
                    apiUrl = _prodApiUrl;
                    break;
                case EnvironmentType.Staging:
                    apiUrl = _stagingApiUrl;
                    break;
                case EnvironmentType.Development:
                    // Uses the same flag file as GetUrl, so the local front end and local API
                    // switch together.
                    if (ShouldUseLocalFrontendOverride())
                    {
                        apiUrl = _localApiUrl;
                        SafeLog($"[ENV] Local API override active: {apiUrl}");
                        return apiUrl;
                    }
                    // In Development, use local if debugging, otherwise use standard dev API URL
                    apiUrl = IsDevelopment ? _localApiUrl : _devApiUrl;
                    break;
                default:
                    apiUrl = _devApiUrl;
                    break;
            }

            SafeLog($"[ENV] Using API URL for {_environmentType}: {apiUrl}");
            return apiUrl;
        }

        /// <summary>
        /// Both local and dev targets report Development, and any unexpected value also maps to
        /// Development.
        /// </summary>
        private static EnvironmentType MapCompileTimeTargetToEnvironmentType(CompileTimeEnvironmentTarget target)
        {
            return target switch
            {
                CompileTimeEnvironmentTarget.Local => EnvironmentType.Development,
                CompileTimeEnvironmentTarget.Dev => EnvironmentType.Development,
                CompileTimeEnvironmentTarget.Staging => EnvironmentType.Staging,
                CompileTimeEnvironmentTarget.Production => EnvironmentType.Production,
                _ => EnvironmentType.Development
            };
        }

        private static bool ShouldUseLocalFrontendOverride()
        {
            // The flag is honoured only inside the desktop host process. Other processes ignore it
            // without touching the file.
            if (!IsDesktopHostProcess())
            {
                return false;
            }

            return IsActiveLocalFrontendOverrideFlagPresent();
        }

        private static bool IsActiveLocalFrontendOverrideFlagPresent()
        {
            // The flag stays active only while its owning process runs. Stale or malformed flags
            // are deleted as they are found, so later calls do not re-check them.
            string flagPath = Configuration.DesktopHostPaths.GetUseLocalFrontendFlagPath();

            try
            {
                if (!File.Exists(flagPath))
                {
                    return false;
                }

                // The second line must hold the owner's process ID; the first line is not read.
                // For example, lines ["x", " 4321 "] trim and parse to owner 4321.
                string[] flagLines = File.ReadAllLines(flagPath);
                if (flagLines.Length < 2 ||
                    !int.TryParse(flagLines[1].Trim(), out int ownerProcessId))
                {
                    // A file with fewer than two lines, or a non-numeric second line, cannot name
                    // an owner, so it is removed and treated as absent.
                    TryDeleteLocalFrontendOverrideFlag(flagPath);
                    return false;
                }

                try
                {
                    // GetProcessById throws ArgumentException when no such process exists, and the
                    // Process handle is disposed after the check.
                    using (System.Diagnostics.Process ownerProcess = System.Diagnostics.Process.GetProcessById(ownerProcessId))
                    {
                        // An exited process that is still found falls through to the deletion
                        // below, the same as a missing one.
                        if (!ownerProcess.HasExited)
                        {
                            return true;
                        }
                    }
                }
                catch (ArgumentException ex)
                {
                    SafeLog($"[ENV] Local frontend override owner process {ownerProcessId} not found for {flagPath}", ex);
                }
                catch (InvalidOperationException ex)
                {
                    SafeLog($"[ENV] Local frontend override owner process {ownerProcessId} could not be inspected for {flagPath}", ex);
                }

                // Reached when the owner has exited, was not found or could not be inspected. The
                // flag is dropped so it cannot outlive its owner.
                TryDeleteLocalFrontendOverrideFlag(flagPath);
                return false;
            }
            catch
            {
                // Any other failure, such as a read error or an exception from resolving the flag
                // path, counts as "no override" and leaves the file in place.
                return false;
            }
        }

        private static void TryDeleteLocalFrontendOverrideFlag(string flagPath)
        {
            try
            {
                // The existence check avoids a pointless delete, and a failed delete is only
                // logged. The caller has already decided to return false.
                if (File.Exists(flagPath))
                {
                    File.Delete(flagPath);
                }
            }
            catch (Exception ex)
            {
                SafeLog($"[ENV] Failed to delete local frontend override flag {flagPath}", ex);
            }
        }

        private static bool IsDesktopHostProcess()
        {
            try
            {
                // Matches the current process name against the desktop host name, ignoring case.
                // If reading the process name fails, the process is treated as not the host.
                return string.Equals(
                    System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                    "LORDETEC.Civil3D.DesktopHost",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unspecified means no compile-time choice, which leaves the runtime configuration in
        /// charge.
        /// </summary>
        private enum CompileTimeEnvironmentTarget
        {
            Unspecified,
            Local,
            Dev,
            Staging,
            Production
        }
    }
}
