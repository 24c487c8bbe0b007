/*
 * Assembles diagnostic report data about the machine and the host application. BuildDesktopPayload
 * clones a stored payload, fills in a plugin version and defaults the processing context. It
 * always replaces the payload's hardware_snapshot with one from BuildHardwareSnapshot. That
 * snapshot combines the CPU name and machine id from the registry, physical memory from a native
 * call, and the host build and environment values it is given. The machine id is reported only as
 * a SHA-256 hex digest.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace LORDETEC.Civil3D.Common.Configuration
{
    /// <summary>
    /// Merges desktop machine snapshot into Civil3D-supplied hardware_snapshot and builds desktop_payload.
    /// </summary>
    internal static class ReportContextFactory
    {
        /// <summary>
        /// Memory values of 0, which TryGetMemoryStatus returns on failure, become JSON null rather
        /// than 0. The environment token is deep-cloned so the result shares no tokens with the
        /// caller's payload.
        /// </summary>
        internal static JObject BuildHardwareSnapshot(JToken civil3dEnvironment, string civil3dBuild)
        {
            TryGetMemoryStatus(out var totalMemory, out var availableMemory);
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

        /// <summary>
        /// Works on a deep clone, so the stored payload is not modified. The host environment and
        /// build come from the stored hardware_snapshot, with the top-level civil3d_version key as
        /// a fallback build. Every other hardware field is measured again.
        /// </summary>
        internal static JObject BuildDesktopPayload(string pluginVersion, JObject storedPayload)
        {
            var desktopPayload = storedPayload?.DeepClone() as JObject ?? new JObject();
            // A non-blank stored plugin version wins; otherwise the argument is used, and a null
            // argument becomes an empty string.
            desktopPayload["plugin_version"] = string.IsNullOrWhiteSpace(desktopPayload["plugin_version"]?.Value<string>())
                ? (JToken)(pluginVersion ?? string.Empty)
                : desktopPayload["plugin_version"];
            var civilHardware = desktopPayload["hardware_snapshot"] as JObject;
            desktopPayload["hardware_snapshot"] = BuildHardwareSnapshot(
                civilHardware?["civil3d_environment"],
                civilHardware?["civil3d_build"]?.Value<string>() ?? desktopPayload["civil3d_version"]?.Value<string>());
            // An existing object is kept as is; a missing or non-object value becomes a default
            // that names the desktop host as the source.
            desktopPayload["processing_context"] = desktopPayload["processing_context"] as JObject ?? new JObject
            {
                ["source"] = "desktop_host"
            };
            return desktopPayload;
        }

        private static string GetCpuModel()
        {
            try
            {
                // Reads only the first processor's name; a missing key or value gives an empty
                // string.
                using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    return key?.GetValue("ProcessorNameString")?.ToString() ?? string.Empty;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Falls back to the machine name when the registry value is missing, blank or
        /// inaccessible. The result is then hashed, so the raw identifier is never reported.
        /// </summary>
        private static string GetHashedMachineId()
        {
            var machineId = string.Empty;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    machineId = key?.GetValue("MachineGuid")?.ToString();
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            {
                // Fall back to the process-visible machine name.
            }

            if (string.IsNullOrWhiteSpace(machineId))
            {
                machineId = Environment.MachineName ?? string.Empty;
            }

            return ComputeSha256Hex(Encoding.UTF8.GetBytes(machineId));
        }

        /// <summary>
        /// Lowercase hex with two digits per byte, so a SHA-256 digest always gives 64 characters;
        /// null input is hashed as an empty array.
        /// </summary>
        internal static string ComputeSha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes ?? new byte[0]);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Field order and sizes follow the native memory-status structure; being a class, it is
        /// passed by reference and filled in place.
        /// </summary>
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

            internal MemoryStatusEx()
            {
                // The native call needs the structure size in its first field before it is made.
                Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx buffer);

        /// <summary>
        /// Both outputs are 0 when the native call fails.
        /// </summary>
        private static bool TryGetMemoryStatus(out ulong totalMemory, out ulong availableMemory)
        {
            var status = new MemoryStatusEx();
            var ok = GlobalMemoryStatusEx(status);
            totalMemory = ok ? status.TotalPhysical : 0UL;
            availableMemory = ok ? status.AvailablePhysical : 0UL;
            return ok;
        }
    }
}
