/*
 * Builds the JSON hardware and plugin context attached to reports. BuildDesktopPayload copies a
 * stored payload, fills in the plugin version if it is blank, and always rebuilds the hardware
 * snapshot, carrying over only its Civil 3D environment and build. It also adds a default
 * processing context when none is stored. CPU name and machine GUID come from the registry and
 * memory from GlobalMemoryStatusEx; on failure, empty or null values are used. The machine id
 * leaves only as a SHA-256 hex digest.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Configuration;

internal static class ReportContextFactory
{
    internal static JObject BuildHardwareSnapshot(JToken? civil3dEnvironment, string? civil3dBuild)
    {
        TryGetMemoryStatus(out ulong totalMemory, out ulong availableMemory);

        return new JObject
        {
            ["cpu_model"] = GetCpuModel(),
            ["logical_processor_count"] = Environment.ProcessorCount,
            ["ram_total_bytes"] = totalMemory == 0 ? JValue.CreateNull() : JToken.FromObject(totalMemory),
            ["available_ram_start_bytes"] = availableMemory == 0 ? JValue.CreateNull() : JToken.FromObject(availableMemory),
            ["windows_version"] = Environment.OSVersion.VersionString,
            ["civil3d_build"] = civil3dBuild ?? string.Empty,
            ["civil3d_environment"] = civil3dEnvironment?.DeepClone() ?? JValue.CreateNull(),
            ["machine_id_hash"] = GetHashedMachineId()
        };
    }

    internal static JObject BuildDesktopPayload(string pluginVersion, JObject? storedPayload)
    {
        // Cloned so the caller's stored payload is never modified.
        JObject payload = storedPayload is null
            ? new JObject()
            : (JObject)storedPayload.DeepClone();

        // A non-blank stored version is kept; otherwise the argument is used, and null becomes "".
        payload["plugin_version"] = string.IsNullOrWhiteSpace(payload["plugin_version"]?.Value<string>())
            ? pluginVersion ?? string.Empty
            : payload["plugin_version"];

        JObject? hardware = payload["hardware_snapshot"] as JObject;
        payload["hardware_snapshot"] = BuildHardwareSnapshot(
            hardware?["civil3d_environment"],
            hardware?["civil3d_build"]?.Value<string>() ?? payload["civil3d_version"]?.Value<string>());

        // An existing processing_context is kept only if it is an object; anything else is
        // replaced by the default.
        payload["processing_context"] = payload["processing_context"] as JObject
            ?? new JObject { ["source"] = "desktop_host" };

        return payload;
    }

    private static string GetCpuModel()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return key?.GetValue("ProcessorNameString")?.ToString() ?? string.Empty;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            return string.Empty;
        }
    }

    private static string GetHashedMachineId()
    {
        string? machineId = string.Empty;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineId = key?.GetValue("MachineGuid")?.ToString();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
        }

        // If the GUID is missing or unreadable, the machine name is hashed instead.
        if (string.IsNullOrWhiteSpace(machineId))
            machineId = Environment.MachineName ?? string.Empty;

        return ComputeSha256Hex(Encoding.UTF8.GetBytes(machineId));
    }

    /// <summary>
    /// Produces 64 lowercase hex characters; a null input hashes as empty bytes.
    /// </summary>
    internal static string ComputeSha256Hex(byte[] bytes)
    {
        using SHA256 sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(bytes ?? Array.Empty<byte>());
        var builder = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash)
            builder.Append(b.ToString("x2"));
        return builder.ToString();
    }

    /// <summary>
    /// On failure, both outputs are 0, which BuildHardwareSnapshot turns into JSON null.
    /// </summary>
    private static bool TryGetMemoryStatus(out ulong totalMemory, out ulong availableMemory)
    {
        var status = new MemoryStatusEx();
        bool ok;
        try
        {
            ok = GlobalMemoryStatusEx(status);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No kernel32 (Mono off Windows): the query fails like any other.
            ok = false;
        }
        totalMemory = ok ? status.TotalPhysical : 0UL;
        availableMemory = ok ? status.AvailablePhysical : 0UL;
        return ok;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx buffer);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private sealed class MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;

        public MemoryStatusEx()
        {
            // GlobalMemoryStatusEx requires Length to hold the structure size before the call.
            Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
        }
    }
}
