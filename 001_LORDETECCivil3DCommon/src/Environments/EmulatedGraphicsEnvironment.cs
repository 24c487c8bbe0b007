using System;
using System.Runtime.InteropServices;

namespace LORDETEC.Civil3D.Common.Environments
{
    /// <summary>
    /// Detects whether the add-in is running under Windows-on-ARM emulation
    /// (an x64 host process on an Arm64 OS), in which case software rendering
    /// should be forced.
    /// </summary>
    public static class EmulatedGraphicsEnvironment
    {
        // Override the emulation detection: 1/0/true/false/on/off (case-insensitive).
        private const string ForceEnvironmentVariable = "EVMENIX_FORCE_SOFTWARE_RENDERING";

        private const ushort ImageFileMachineArm64 = 0xAA64;

        // Computed once; the environment does not change across the session.
        private static readonly Lazy<bool> ShouldForceSoftwareRenderingLazy =
            new Lazy<bool>(Detect, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// The first read runs Detect once; later reads return the cached result even if the
        /// variable changes.
        /// </summary>
        public static bool ShouldForceSoftwareRendering => ShouldForceSoftwareRenderingLazy.Value;

        /// <summary>
        /// Reads "not-evaluated" until ShouldForceSoftwareRendering is first read, since only
        /// Detect sets it.
        /// </summary>
        public static string DecisionReason { get; private set; } = "not-evaluated";

        private static bool Detect()
        {
            string envVar = Environment.GetEnvironmentVariable(ForceEnvironmentVariable);
            // A blank or whitespace-only value is treated as unset and detection proceeds
            // normally.
            if (!string.IsNullOrWhiteSpace(envVar))
            {
                string normalized = envVar.Trim();
                // "1" and "0" are compared exactly, while the words ignore case; for example " ON
                // " trims to "ON" and forces rendering on.
                if (normalized == "1" || normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || normalized.Equals("on", StringComparison.OrdinalIgnoreCase))
                {
                    DecisionReason = $"{ForceEnvironmentVariable}={normalized} (forced on)";
                    return true;
                }
                if (normalized == "0" || normalized.Equals("false", StringComparison.OrdinalIgnoreCase)
                    || normalized.Equals("off", StringComparison.OrdinalIgnoreCase))
                {
                    DecisionReason = $"{ForceEnvironmentVariable}={normalized} (forced off)";
                    return false;
                }
                // Other values fall through to platform detection.
            }

            if (IsEmulatedOnArm64())
            {
                DecisionReason = "x64 process on Arm64 OS (Windows-on-ARM emulation)";
                return true;
            }

            DecisionReason = "native host";
            return false;
        }

        /// <summary>
        /// True only for an x64 process on an Arm64 OS; an Arm64 or x86 process, or an x64 OS,
        /// gives false.
        /// </summary>
        private static bool IsEmulatedOnArm64()
        {
            // ProcessArchitecture is the host process architecture;
            // OSArchitecture is the operating system architecture.
            return RuntimeInformation.ProcessArchitecture == Architecture.X64
                && RuntimeInformation.OSArchitecture == Architecture.Arm64;
        }
    }
}
