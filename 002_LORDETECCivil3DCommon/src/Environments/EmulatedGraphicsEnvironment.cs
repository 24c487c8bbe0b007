/*
 * Works out once, on the first read of ShouldForceSoftwareRendering, whether software rendering
 * should be forced, and stores a readable reason in DecisionReason. Detect checks the environment
 * variable first. Only the recognised on and off values decide the result. An unset, blank or
 * unrecognised value falls through to the process and OS architecture check.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LORDETEC.Civil3D.Common.Environments;

/// <summary>
/// Decides whether WPF should fall back to software rendering. The
/// CFB_FORCE_SOFTWARE_RENDERING variable forces the decision either way;
/// otherwise it is on when an x64 process runs on an Arm64 OS.
/// </summary>
public static class EmulatedGraphicsEnvironment
{
    private const string ForceEnvironmentVariable = "CFB_FORCE_SOFTWARE_RENDERING";
    private const ushort ImageFileMachineArm64 = 0xAA64;

    /// <summary>
    /// ExecutionAndPublication makes concurrent first reads run Detect only once, so DecisionReason
    /// is written by a single call and matches the cached result.
    /// </summary>
    private static readonly Lazy<bool> ShouldForceSoftwareRenderingLazy =
        new(Detect, LazyThreadSafetyMode.ExecutionAndPublication);

    public static bool ShouldForceSoftwareRendering => ShouldForceSoftwareRenderingLazy.Value;

    /// <summary>
    /// Stays "not-evaluated" until ShouldForceSoftwareRendering is first read, because only Detect
    /// assigns it.
    /// </summary>
    public static string DecisionReason { get; private set; } = "not-evaluated";

    private static bool Detect()
    {
        var forced = Environment.GetEnvironmentVariable(ForceEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(forced))
        {
            // Trimming lets " On " match. A value outside both lists, such as "yes", is not
            // rejected but falls through to the architecture check.
            var normalized = forced.Trim();
            if (normalized == "1"
                || normalized.Equals("true", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("on", StringComparison.OrdinalIgnoreCase))
            {
                DecisionReason = $"{ForceEnvironmentVariable}={normalized} (forced on)";
                return true;
            }

            if (normalized == "0"
                || normalized.Equals("false", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                DecisionReason = $"{ForceEnvironmentVariable}={normalized} (forced off)";
                return false;
            }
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
    /// Only an x64 process on an Arm64 OS returns true. A native Arm64 process, or x64 on x64,
    /// returns false.
    /// </summary>
    private static bool IsEmulatedOnArm64()
    {
        return RuntimeInformation.ProcessArchitecture == Architecture.X64
            && RuntimeInformation.OSArchitecture == Architecture.Arm64;
    }
}
