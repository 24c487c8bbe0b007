/*
 * Names the host's command-line switches and reads them: flags match anywhere in the arguments
 * ignoring case, and options take the argument right after them as their value.
 * GetForwardableArguments rebuilds a normalized list of the known flags plus the option values
 * that pass validation. SerializeArguments and DeserializeArguments carry such a list as a JSON
 * string array, and null, blank or malformed input comes back as an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LORDETEC.Civil3D.DesktopHost {
    internal static class DesktopCommandLine {
        internal const string DevStartupFlag = "--dev-startup";
        internal const string EnableWerFlag = "--enable-wer";
        internal const string QuietFlag = "--quiet";
        internal const string OpenBugReportFlag = "--open-bug-report";
        internal const string OpenLoginFlag = "--open-login";
        internal const string OpenTestReportFlag = "--open-test-report";
        internal const string OpenTestingFilesFlag = "--open-testing-files";
        internal const string SignInWithBrowserFlag = "--sign-in-browser";
        internal const string CancelBrowserSignInFlag = "--cancel-browser-sign-in";
        internal const string SignInRequestOption = "--sign-in-request";
        internal const string ShutdownForInstallFlag = "--shutdown-for-install";
        internal const string ShutdownFlag = "--shutdown";
        internal const string OwnerProcessIdFlag = "--owner-pid";
        internal const string CivilYearOption = "--civil-year";
        internal const string CheckForUpdatesFlag = "--check-for-updates";
        // The plug-in's start (DesktopCompanionLauncher.EnsureStarted): a first start stays running
        // with no window; a later one is handed to the running instance, which has nothing to do.
        internal const string EnsureStartedFlag = "--ensure-started";

        /// <summary>
        /// Only these flags survive GetForwardableArguments; QuietFlag, EnableWerFlag and unknown
        /// arguments are dropped, and the three options are handled separately.
        /// </summary>
        private static readonly string[] ForwardableFlags = new[] {
            DevStartupFlag,
            ShutdownFlag,
            OpenBugReportFlag,
            OpenLoginFlag,
            OpenTestReportFlag,
            OpenTestingFilesFlag,
            SignInWithBrowserFlag,
            CancelBrowserSignInFlag,
            ShutdownForInstallFlag,
            CheckForUpdatesFlag,
            EnsureStartedFlag
        };

        /// <summary>
        /// Exact match ignoring case: "--QUIET" matches, but "--quiet=1" does not.
        /// </summary>
        internal static bool HasFlag(string[] args, string flag) {
            if (args == null || string.IsNullOrWhiteSpace(flag)) {
                return false;
            }

            for (int i = 0; i < args.Length; i++) {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }

            return false;
        }

        internal static string[] GetForwardableArguments(string[] args) {
            if (args == null || args.Length == 0) {
                return Array.Empty<string>();
            }

            List<string> forwarded = new List<string>();
            // The output follows the order of ForwardableFlags, not the input, and a repeated flag
            // appears once.
            forwarded.AddRange(ForwardableFlags.Where(flag => HasFlag(args, flag)));
            // The owner process id is forwarded as its raw string, without the numeric check that
            // TryGetOwnerProcessId applies.
            if (TryGetOptionValue(args, OwnerProcessIdFlag, out string ownerProcessId)) {
                forwarded.Add(OwnerProcessIdFlag);
                forwarded.Add(ownerProcessId);
            }
            // A year outside 2023–2027 or a non-numeric year is left out.
            if (TryGetCivilYear(args, out int civilYear)) {
                forwarded.Add(CivilYearOption);
                forwarded.Add(civilYear.ToString());
            }
            if (TryGetSignInRequest(args, out Guid requestId)) {
                forwarded.Add(SignInRequestOption);
                // The "N" format is 32 hex digits without hyphens; TryGetSignInRequest parses it
                // back.
                forwarded.Add(requestId.ToString("N"));
            }

            return forwarded.ToArray();
        }

        /// <summary>
        /// On failure requestId stays Guid.Empty.
        /// </summary>
        internal static bool TryGetSignInRequest(string[] args, out Guid requestId) {
            requestId = Guid.Empty;
            return TryGetOptionValue(args, SignInRequestOption, out string raw)
                && Guid.TryParse(raw, out requestId);
        }

        /// <summary>
        /// Zero and negative ids are rejected.
        /// </summary>
        internal static bool TryGetOwnerProcessId(string[] args, out int ownerProcessId) {
            ownerProcessId = 0;
            return TryGetOptionValue(args, OwnerProcessIdFlag, out string raw)
                && int.TryParse(raw, out ownerProcessId)
                && ownerProcessId > 0;
        }

        /// <summary>
        /// Inclusive range: "2022" parses as a number but still returns false.
        /// </summary>
        internal static bool TryGetCivilYear(string[] args, out int civilYear) {
            civilYear = 0;
            return TryGetOptionValue(args, CivilYearOption, out string raw)
                && int.TryParse(raw, out civilYear)
                && civilYear >= 2023
                && civilYear <= 2027;
        }

        internal static string SerializeArguments(string[] args) {
            // A null array becomes "[]".
            return JsonConvert.SerializeObject(args ?? Array.Empty<string>());
        }

        internal static string[] DeserializeArguments(string payload) {
            if (string.IsNullOrWhiteSpace(payload)) {
                return Array.Empty<string>();
            }

            try {
                // The JSON literal null also yields an empty array.
                return JsonConvert.DeserializeObject<string[]>(payload) ?? Array.Empty<string>();
            }
            catch (JsonException) {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// The first occurrence decides, e.g. ["--civil-year","--quiet","--civil-year","2025"]
        /// returns false because "--quiet" starts with "--".
        /// </summary>
        private static bool TryGetOptionValue(string[] args, string optionName, out string value) {
            value = null;
            if (args == null || args.Length < 2 || string.IsNullOrWhiteSpace(optionName)) {
                return false;
            }

            // Stops one short of the end, so an option given as the last argument has no value and
            // is not found.
            for (int i = 0; i < args.Length - 1; i++) {
                if (!string.Equals(args[i], optionName, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                string candidate = args[i + 1];
                if (string.IsNullOrWhiteSpace(candidate) || candidate.StartsWith("--", StringComparison.Ordinal)) {
                    return false;
                }

                value = candidate;
                return true;
            }

            return false;
        }
    }
}
