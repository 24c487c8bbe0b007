/*
 * Works out which frontend and API base URLs the add-in should use, along with its version and
 * pre-release label, and keeps them on one shared instance. The private constructor starts from
 * built-in defaults. It then overlays values from version.json and appsettings.json, both read
 * from a plugin folder under the user's roaming application data, and falls back to the executing
 * assembly's version last. The results sit in readonly fields, so GetUrl and GetApiUrl only choose
 * among stored values. They apply overrides in this order: an environment variable (frontend
 * only), a preview URL, a build target, and then the environment type. In Development, a flag file
 * owned by a live process, or an attached debugger, picks the local URLs over the dev ones.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;
using LORDETEC.Civil3D.Common.Auth;
using LORDETEC.Civil3D.Common.Configuration;

namespace LORDETEC.Civil3D.Common.Environments
{
    /// <summary>
    /// Singleton class to manage environment-specific configurations
    /// </summary>
    public class EnvironmentManager
    {
        /// <summary>
        /// Each per-environment URL is readonly and set only in the constructor, so a value read at
        /// startup holds for the life of the instance.
        /// </summary>
        private readonly string _prodUrl;
        private readonly string _stagingUrl;
        private readonly string _devUrl;
        private readonly string _localUrl;
        /// <summary>
        /// Empty by default. Once appsettings gives it a non-empty value, GetUrl returns it without
        /// environment switching, and GetApiUrl tries to derive its API base from it.
        /// </summary>
        private readonly string _previewUrl;
        private readonly string _prodApiUrl;
        private readonly string _stagingApiUrl;
        private readonly string _devApiUrl;
        private readonly string _localApiUrl;
        private readonly CompileTimeEnvironmentTarget _compileTimeTarget;
        /// <summary>
        /// Taken from version.json if it parses, otherwise from appsettings.json when version.json
        /// is absent, otherwise left at Development.
        /// </summary>
        private readonly EnvironmentType _environmentType;
        private readonly string _version;
        private readonly bool _isPreRelease;
        
        // Hard-coded defaults used when configuration files are missing
        // NOTE: Environment type and URLs are now determined by configuration files and build settings
        private static readonly string DefaultProdUrl = "https://app.lordetec.example/";
        private static readonly string DefaultStagingUrl = "https://app-staging.lordetec.example/";
        private static readonly string DefaultDevUrl = "https://app-dev.lordetec.example/";
        private static readonly string DefaultLocalUrl = "https://localhost:8888/";
        private static readonly string DefaultProdApiUrl = "https://api.lordetec.example/";
        private static readonly string DefaultStagingApiUrl = "https://api-staging.lordetec.example/";
        private static readonly string DefaultDevApiUrl = "https://api-dev.lordetec.example/";
        private static readonly string DefaultLocalApiUrl = "http://localhost:8000/";

        /// <summary>
        /// The instance is built once, on first use of the type; it stands below the defaults it
        /// copies, as static fields are set in the order written. Later changes to the config
        /// files are not picked up until the host process restarts.
        /// </summary>
        private static readonly EnvironmentManager _instance = new EnvironmentManager();

        private enum CompileTimeEnvironmentTarget
        {
            Unspecified,
            Local,
            Dev,
            Staging,
            Production
        }

        /// <summary>
        /// Reads Debugger.IsAttached on every access rather than caching it, so attaching a
        /// debugger mid-session changes later URL choices in Development.
        /// </summary>
        bool? _isDevelopment => Debugger.IsAttached;

        private EnvironmentManager()
        {
            _compileTimeTarget = CompileTimeEnvironmentTarget.Unspecified;

            // Always start with hardcoded safe defaults
            // This ensures that even if all config files are somehow missing,
            // the app has usable URLs.
            _prodUrl = DefaultProdUrl;
            _stagingUrl = DefaultStagingUrl;
            _devUrl = DefaultDevUrl;
            _localUrl = DefaultLocalUrl;
            _previewUrl = string.Empty;
            _prodApiUrl = DefaultProdApiUrl;
            _stagingApiUrl = DefaultStagingApiUrl;
            _devApiUrl = DefaultDevApiUrl;
            _localApiUrl = DefaultLocalApiUrl;
            // With no config files at all, the environment stays Development, so GetUrl returns
            // the local or the dev URL depending on the debugger and flag checks.
            _environmentType = EnvironmentType.Development;
            // This exact string also serves as a sentinel: the assembly fallback further down runs
            // only while _version still equals "1.0.0".
            _version = "1.0.0"; // Default version
            _isPreRelease = false; // Default pre-release flag

            try
            {
                // Read version information from version.json first (highest priority)
                var documentsPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins", "AutograderTools.bundle");
                var versionPath = System.IO.Path.Combine(documentsPath, "version.json");

                if (System.IO.File.Exists(versionPath))
                {
                    try
                    {
                        string versionJson = System.IO.File.ReadAllText(versionPath);
                        // Dynamic deserialization of a JSON object gives a JObject, where a
                        // missing property reads as null instead of throwing, so the null checks
                        // below stand for absent keys.
                        dynamic versionConfig = Newtonsoft.Json.JsonConvert.DeserializeObject(versionJson);

                        // Extract version information - version.json ONLY
                        if (versionConfig != null)
                        {
                            string versionStr = versionConfig.version?.ToString();
                            // All three values are extracted before any is assigned. If a
                            // conversion here throws, the catch below logs it and none of the
                            // version.json values are applied.
                            bool? isPreRelease = versionConfig.isPreRelease;
                            string envTypeStr = versionConfig.environmentType?.ToString();

                            // An empty or missing "version" keeps the current value. A non-empty
                            // one blocks the assembly fallback later, because version.json exists.
                            if (!string.IsNullOrEmpty(versionStr)) { _version = versionStr; SafeLog("[ENV] Version set from version.json: " + _version); }

                            if (isPreRelease.HasValue)
                            {
                                _isPreRelease = isPreRelease.Value;
                                SafeLog($"[ENV] Pre-release flag set from version.json: {_isPreRelease}");
                            }

                            // Parsing ignores case, so "staging" and "Staging" both match. An
                            // unrecognised name leaves the environment type unchanged and logs
                            // nothing.
                            if (!string.IsNullOrEmpty(envTypeStr) && Enum.TryParse<EnvironmentType>(envTypeStr, true, out var envType))
                            {
                                _environmentType = envType;
                                SafeLog($"[ENV] Environment type set from version.json: {_environmentType}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SafeLog($"[ENV] Error reading version.json: " + ex.Message);
                    }
                }

                // appsettings.json is read whether or not version.json exists. Its URLs always
                // count when present, but its identity fields (type, version, pre-release) are
                // used only when version.json is absent.
                var appSettingsPath = System.IO.Path.Combine(documentsPath, "appsettings.json");
                if (System.IO.File.Exists(appSettingsPath))
                {
                    try
                    {
                        string jsonContent = System.IO.File.ReadAllText(appSettingsPath);
                        dynamic config = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonContent);
                        
                        // Extract URLs for each environment
                        if (config != null && config.AppSettings != null)
                        {
                            // Each URL follows the same rule: the property must be present and its
                            // string form non-empty to replace the default. For example,
                            // "ProdUrl": "" keeps the built-in production URL.
                            if (config.AppSettings.ProdUrl != null)
                            { string prodUrlStr = config.AppSettings.ProdUrl.ToString(); if (!string.IsNullOrEmpty(prodUrlStr)) _prodUrl = prodUrlStr; }

                            // Handle Staging URL if present
                            if (config.AppSettings.StagingUrl != null)
                            { string stagingUrlStr = config.AppSettings.StagingUrl.ToString(); if (!string.IsNullOrEmpty(stagingUrlStr)) _stagingUrl = stagingUrlStr; }

                            // Handle Dev URL if present
                            if (config.AppSettings.DevUrl != null)
                            { string devUrlStr = config.AppSettings.DevUrl.ToString(); if (!string.IsNullOrEmpty(devUrlStr)) _devUrl = devUrlStr; }

                            // Handle Local URL if present
                            if (config.AppSettings.LocalUrl != null)
                            { string localUrlStr = config.AppSettings.LocalUrl.ToString(); if (!string.IsNullOrEmpty(localUrlStr)) _localUrl = localUrlStr; }

                            // Handle single-origin preview URL. This must not mix with
                            // frontend/API base URL environment switching.
                            if (config.AppSettings.PreviewUrl != null)
                            { string previewUrlStr = config.AppSettings.PreviewUrl.ToString(); if (!string.IsNullOrEmpty(previewUrlStr)) _previewUrl = previewUrlStr; }

                            // Handle API URLs for each environment
                            if (config.AppSettings.ProdApiUrl != null)
                            { string prodApiUrlStr = config.AppSettings.ProdApiUrl.ToString(); if (!string.IsNullOrEmpty(prodApiUrlStr)) _prodApiUrl = prodApiUrlStr; }

                            // A null property means the key is missing, so the default staging API
                            // URL stays.
                            if (config.AppSettings.StagingApiUrl != null)
                            { string stagingApiUrlStr = config.AppSettings.StagingApiUrl.ToString(); if (!string.IsNullOrEmpty(stagingApiUrlStr)) _stagingApiUrl = stagingApiUrlStr; }

                            if (config.AppSettings.DevApiUrl != null)
                            { string devApiUrlStr = config.AppSettings.DevApiUrl.ToString(); if (!string.IsNullOrEmpty(devApiUrlStr)) _devApiUrl = devApiUrlStr; }

                            if (config.AppSettings.LocalApiUrl != null)
                            { string localApiUrlStr = config.AppSettings.LocalApiUrl.ToString(); if (!string.IsNullOrEmpty(localApiUrlStr)) _localApiUrl = localApiUrlStr; }
                            
                            // Handle environment type (only if version.json didn't exist)
                            if (!System.IO.File.Exists(versionPath) && config.AppSettings.EnvironmentType != null)
                            { string envTypeStr = config.AppSettings.EnvironmentType.ToString(); if (!string.IsNullOrEmpty(envTypeStr) && Enum.TryParse<EnvironmentType>(envTypeStr, true, out var envType)) { _environmentType = envType; } }
                            
                            // Handle version if present (only if version.json didn't exist)
                            if (!System.IO.File.Exists(versionPath) && config.AppSettings.Version != null)
                            { string versionStr = config.AppSettings.Version.ToString(); if (!string.IsNullOrEmpty(versionStr)) _version = versionStr; }

                            // Handle pre-release flag (only if version.json didn't exist)
                            if (!System.IO.File.Exists(versionPath) && config.AppSettings.IsPreRelease != null)
                            { string isPreReleaseStr = config.AppSettings.IsPreRelease.ToString(); if (!string.IsNullOrEmpty(isPreReleaseStr) && bool.TryParse(isPreReleaseStr, out var isPre)) _isPreRelease = isPre; }
                        }

                        // This is logged whenever parsing finished without an exception, even if
                        // the file had no AppSettings section and nothing was applied.
                        SafeLog($"[ENV] Successfully loaded configuration from {appSettingsPath}");
                    }
                    catch (Exception ex)
                    {
                        SafeLog($"[ENV] Error parsing appsettings.json, using default URLs: " + ex.Message);
                    }
                }
                else
                {
                    // A missing appsettings.json is not an error: the defaults and any
                    // version.json values simply stand.
                    SafeLog($"[ENV] appsettings.json not found at {appSettingsPath}, using default URLs");
                }

                // Get version from assembly metadata if version is still the default AND version.json doesn't exist
                if (_version == "1.0.0" && !System.IO.File.Exists(versionPath))
                {
                    try
                    {
                        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                        var assemblyName = assembly.GetName();
                        if (assemblyName.Version != null)
                        {
                            _version = $"{assemblyName.Version.Major}.{assemblyName.Version.Minor}.{assemblyName.Version.Build}";
                            SafeLog("[ENV] Version set from assembly: " + _version);
                        }
                    }
                    catch (Exception ex)
                    {
                        SafeLog("[ENV] Error getting version from assembly: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Use default URLs if there's any error
                SafeLog("[ENV] Failed to initialize environment, using default URLs", ex);
                // Default values are already set in the constructor
            }

            if (_compileTimeTarget != CompileTimeEnvironmentTarget.Unspecified)
            {
                SafeLog($"[ENV] Build configuration target: {_compileTimeTarget}");
            }
        }

        /// <summary>
        /// Safe logging that ignores failures if the logger isn't available
        /// </summary>
        /// <param name="message">Message to log</param>
        private static void SafeLog(string message, Exception ex = null)
        {
            try
            {
                // If the logger instance is null, nothing is written. Any exception from the
                // logger is swallowed, so logging can never abort the constructor or a URL lookup.
                LORDETEC.Civil3D.Common.Loggers.WebView2InitLogger.Instance?.LogMessage(message, ex);
            }
            catch
            {
                // Ignore logging errors
            }
        }

        /// <summary>
        /// Gets the singleton instance of EnvironmentManager
        /// </summary>
        public static EnvironmentManager Instance => _instance;

        /// <summary>
        /// Gets the current environment type
        /// </summary>
        public EnvironmentType EnvironmentType
        {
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
        /// Gets the current version from config or assembly
        /// </summary>
        public string Version => _version;

        /// <summary>
        /// Gets whether this is a pre-release build
        /// </summary>
        public bool IsPreRelease => _isPreRelease;

        /// <summary>
        /// Gets the version with pre-release indicator for display
        /// </summary>
        public string VersionDisplay => "v" + _version + (_isPreRelease ? " (Pre-release)" : "");

        /// <summary>
        /// Gets whether the application is running in development mode
        /// </summary>
        public bool IsDevelopment
        {
            get
            {
                // Each read writes a log line, so a Development URL lookup that reaches this
                // property logs twice: once here and once when the URL is chosen.
                var mode = _isDevelopment.Value ? "development" : "production";
                SafeLog($"[ENV] Running in {mode} mode (RELEASE build)");
                return _isDevelopment.Value;
            }
        }

        /// <summary>
        /// Gets the URL for the current environment
        /// </summary>
        /// <returns>The configured URL for the current environment type</returns>
        public string GetUrl()
        {
            // E2E tests can force the frontend to a single known origin.
            var overrideUrl = System.Environment.GetEnvironmentVariable("CFB_E2E_FRONTEND_URL");
            // Whitespace-only values are ignored. A non-blank value is returned as-is, without
            // validation, and ranks above the preview URL and every environment rule. GetApiUrl
            // does not read this variable.
            if (!string.IsNullOrWhiteSpace(overrideUrl))
            {
                SafeLog($"[ENV] E2E frontend URL override active: {overrideUrl}");
                return overrideUrl;
            }

            // A configured preview URL takes precedence over environment switching.
            if (!string.IsNullOrEmpty(_previewUrl))
            {
                // The preview URL wins over both the build target and the environment type for the
                // frontend.
                SafeLog($"[ENV] PreviewUrl override active: {_previewUrl}");
                return _previewUrl;
            }

            string url;
            if (_compileTimeTarget != CompileTimeEnvironmentTarget.Unspecified)
            {
                // A compile-time target pins the URL regardless of
                // local config files that may still have dev URLs.
                switch (_compileTimeTarget)
                {
                    case CompileTimeEnvironmentTarget.Local:
                        url = _localUrl;
                        break;
                    case CompileTimeEnvironmentTarget.Dev:
                        url = _devUrl;
                        break;
                    case CompileTimeEnvironmentTarget.Staging:
                        url = _stagingUrl;
                        break;
                    case CompileTimeEnvironmentTarget.Production:
                        url = _prodUrl;
                        break;
                    default:
                        url = _devUrl;
                        break;
                }

                SafeLog($"[ENV] Compile-time configuration {_compileTimeTarget}: {url}");
                return url;
            }

            // Reached when neither override applies, so the selection depends only on the
            // environment type from the config files.
            switch (_environmentType)
            {
                case EnvironmentType.Production:
                    url = _prodUrl;
                    break;
                case EnvironmentType.Staging:
                    url = _stagingUrl;
                    break;
                case EnvironmentType.Development:
                    // The flag file is checked before the debugger. A live flag selects the local
                    // frontend even when no debugger is attached.
                    if (ShouldUseLocalFrontendOverride())
                    {
                        url = _localUrl;
                        SafeLog($"[ENV] Local frontend override active: {url}");
                        return url;
                    }

                    // Development without the flag: with a debugger attached the local URL is
                    // used, otherwise the dev URL.
                    if (IsDevelopment)
                    {
                        url = _localUrl;
                    }
                    else
                    {
                        url = _devUrl;
                    }
                    break;
                default:
                    // Any environment type not matched above falls back to the dev frontend URL.
                    url = _devUrl;
                    break;
            }

            SafeLog($"[ENV] Using URL for {_environmentType}: {url}");
            return url;
        }

        /// <summary>
        /// Gets the API URL for the current environment
        /// </summary>
        /// <returns>The configured API URL for the current environment type</returns>
        public string GetApiUrl()
        {
            // With a preview URL, the API base is derived from the same origin.
            if (!string.IsNullOrEmpty(_previewUrl))
            {
                // If the resolver returns null or empty for the preview URL, the code falls
                // through to the normal environment-based selection instead of failing.
                var previewApiUrl = AuthApiUrlResolver.ResolveApiBaseUrl(_previewUrl);
                if (!string.IsNullOrEmpty(previewApiUrl))
                {
                    SafeLog($"[ENV] Preview API URL resolved from PreviewUrl: {previewApiUrl}");
                    return previewApiUrl;
                }
            }

            string apiUrl;
            if (_compileTimeTarget != CompileTimeEnvironmentTarget.Unspecified)
            {
                // A compile-time target pins the URL regardless of
                // local config files that may still have dev URLs.
                switch (_compileTimeTarget)
                {
                    case CompileTimeEnvironmentTarget.Local:
                        apiUrl = _localApiUrl;
                        break;
                    case CompileTimeEnvironmentTarget.Dev:
                        apiUrl = _devApiUrl;
                        break;
                    case CompileTimeEnvironmentTarget.Staging:
                        apiUrl = _stagingApiUrl;
                        break;
                    case CompileTimeEnvironmentTarget.Production:
                        apiUrl = _prodApiUrl;
                        break;
                    default:
                        apiUrl = _devApiUrl;
                        break;
                }

                SafeLog($"[ENV] Compile-time API configuration {_compileTimeTarget}: {apiUrl}");
                return apiUrl;
            }

            // Mirrors GetUrl's selection, so the frontend and API bases always come from the same
            // environment's pair of settings.
            switch (_environmentType)
            {
                case EnvironmentType.Production:
                    apiUrl = _prodApiUrl;
                    break;
                case EnvironmentType.Staging:
                    apiUrl = _stagingApiUrl;
                    break;
                case EnvironmentType.Development:
                    // Uses the same flag as the frontend, so the local frontend and local API
                    // switch on and off together.
                    if (ShouldUseLocalFrontendOverride())
                    {
                        apiUrl = _localApiUrl;
                        SafeLog($"[ENV] Local API override active: {apiUrl}");
                        return apiUrl;
                    }

                    // As in GetUrl, an attached debugger picks the local API and its absence picks
                    // the dev API.
                    apiUrl = IsDevelopment ? _localApiUrl : _devApiUrl;
                    break;
                default:
                    // Unmatched environment types fall back to the dev API URL, matching the
                    // frontend's fallback.
                    apiUrl = _devApiUrl;
                    break;
            }

            SafeLog($"[ENV] Using API URL for {_environmentType}: {apiUrl}");
            return apiUrl;
        }

        /// <summary>
        /// Maps <see cref="CompileTimeEnvironmentTarget"/> to <see cref="EnvironmentType"/>.
        /// </summary>
        private static EnvironmentType MapCompileTimeTargetToEnvironmentType(CompileTimeEnvironmentTarget target)
        {
            switch (target)
            {
                case CompileTimeEnvironmentTarget.Local:
                case CompileTimeEnvironmentTarget.Dev:
                    return EnvironmentType.Development;
                case CompileTimeEnvironmentTarget.Staging:
                    return EnvironmentType.Staging;
                case CompileTimeEnvironmentTarget.Production:
                    return EnvironmentType.Production;
                default:
                    return EnvironmentType.Development;
            }
        }

        private static bool ShouldUseLocalFrontendOverride()
        {
            // The cheap process-name check runs first, so outside the desktop host no flag file is
            // read and nothing is deleted.
            if (!IsDesktopHostProcess())
            {
                return false;
            }

            return IsActiveLocalFrontendOverrideFlagPresent();
        }

        private static bool IsActiveLocalFrontendOverrideFlagPresent()
        {
            // Where the flag file lives is decided by DesktopHostPaths.
            var flagPath = DesktopHostPaths.GetUseLocalFrontendFlagPath();

            try
            {
                if (!System.IO.File.Exists(flagPath))
                {
                    return false;
                }

                var lines = System.IO.File.ReadAllLines(flagPath);
                // The flag must have at least two lines, with the owner's process id on the
                // second; the first line is not read. A one-line file, or a second line such as
                // "abc", is deleted and counts as no override.
                if (lines.Length < 2 || !int.TryParse(lines[1].Trim(), out var ownerProcessId))
                {
                    TryDeleteLocalFrontendOverrideFlag(flagPath);
                    return false;
                }

                try
                {
                    // GetProcessById throws ArgumentException when no process with that id is
                    // running. The Process handle is disposed once it has been checked.
                    using (var process = Process.GetProcessById(ownerProcessId))
                    {
                        if (!process.HasExited)
                        {
                            // The owner is still running, so the flag stays in place and the
                            // override is active.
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

                // Reached when the owner has exited, cannot be found or cannot be inspected.
                // Deleting the stale flag makes later calls return false at the existence check.
                TryDeleteLocalFrontendOverrideFlag(flagPath);
                return false;
            }
            catch
            {
                // Any other failure, such as being unable to read the file, turns the override off
                // without deleting the flag, so a later call can try again.
                return false;
            }
        }

        private static void TryDeleteLocalFrontendOverrideFlag(string flagPath)
        {
            try
            {
                // A failed delete is logged, not thrown, so the caller still gets a plain false.
                if (System.IO.File.Exists(flagPath))
                {
                    System.IO.File.Delete(flagPath);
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
                // The match ignores case. ProcessName has no file extension, so the executable
                // name without ".exe" is what gets compared.
                return string.Equals(
                    Process.GetCurrentProcess().ProcessName,
                    "LORDETEC.Civil3D.DesktopHost",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If the current process cannot be inspected, it is treated as not the desktop
                // host, which disables the local override.
                return false;
            }
        }
    }
}
