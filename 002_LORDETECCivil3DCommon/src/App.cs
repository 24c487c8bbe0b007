/*
 * Registers and unregisters the executing assembly as an AutoCAD application in the current user's
 * registry so the host can load it. Register opens the product's Applications key and deletes any
 * child keys with the legacy prefix. Unless a key named after the assembly already exists, it then
 * creates one holding the description, loader path and load flags. Unregister is exposed as a host
 * command and deletes that key.
 */
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using System;
using System.Reflection;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.DatabaseServices;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common
{
    public class App
    {
        /// <summary>
        /// Child keys under Applications whose names start with this text, compared
        /// case-insensitively, are deleted on every Register call.
        /// </summary>
        private const string LegacyRegistrationPrefix = "EVMENIX.Civil3D.";

        /// <summary>
        /// Registers the executing assembly under the AutoCAD Applications registry key so the host loads it,
        /// after removing registrations left by older versions. Does nothing if the assembly is already registered.
        /// </summary>
        public void Register()
        {
            // Any failure here is logged and swallowed, so Register never throws to its caller.
            // This includes a missing product or Applications key, where OpenSubKey returns null
            // and the next call throws.
            try
            {
                var rootKey = Registry.CurrentUser.OpenSubKey(HostApplicationServices.Current.UserRegistryProductRootKey);
                var appKey = rootKey.OpenSubKey("Applications", true);
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // Names are read once, before the legacy removal, and the loop below checks this
                // snapshot.
                var subKeys = appKey.GetSubKeyNames();

                // Legacy cleanup runs before the already-registered check, so it also happens when
                // the method returns early.
                RemoveLegacyRegistrations(appKey, subKeys);

                foreach (var key in subKeys)
                {
                    // An exact, case-sensitive comparison against the simple assembly name.
                    if (key.Equals(assemblyName))
                    {
                        appKey.Close();
                        return;
                    }
                }

                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                var assemblyFullName = Assembly.GetExecutingAssembly().GetName().FullName;
                // LOADER holds the file path the host loads from, and DESCRIPTION holds the full
                // assembly name.
                var subKey = appKey.CreateSubKey(assemblyName);

                subKey.SetValue("DESCRIPTION", assemblyFullName, RegistryValueKind.String);
                subKey.SetValue("LOADCTRLS", 14, RegistryValueKind.DWord);
                subKey.SetValue("LOADER", assemblyLocation, RegistryValueKind.String);
                subKey.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                appKey.Close();
            }
            catch (Exception ex)
            {
                WebView2InitLogger.Instance.LogMessage("[APP] Registration failed", ex);
            }
        }

        /// <summary>
        /// Deletes registrations written by older versions under the legacy prefix so the host
        /// never loads a dead registration.
        /// </summary>
        /// <param name="applicationsKey">The AutoCAD Applications registry parent key.</param>
        /// <param name="subKeys">The child key names under Applications.</param>
        private static void RemoveLegacyRegistrations(RegistryKey applicationsKey, string[] subKeys)
        {
            foreach (var key in subKeys)
            {
                if (!key.StartsWith(LegacyRegistrationPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Each deletion has its own try, so a key that fails is logged and the remaining
                // legacy keys are still removed.
                try
                {
                    applicationsKey.DeleteSubKeyTree(key);
                    WebView2InitLogger.Instance.LogMessage("[APP] Removed legacy registration " + key, null);
                }
                catch (Exception ex)
                {
                    WebView2InitLogger.Instance.LogMessage("[APP] Failed to remove legacy registration " + key, ex);
                }
            }
        }

        [CommandMethod("Unregister")]
        public void Unregister()
        {
            // Unlike Register, nothing here is caught. A missing registry key, or no key for this
            // assembly, makes the OpenSubKey chain or DeleteSubKeyTree throw out of the command.
            var rootKey = Registry.CurrentUser.OpenSubKey(HostApplicationServices.Current.UserRegistryProductRootKey);
            var appKey = rootKey.OpenSubKey("Applications", true);

            var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;

            appKey.DeleteSubKeyTree(assemblyName);
            appKey.Close();
        }
    }
}
