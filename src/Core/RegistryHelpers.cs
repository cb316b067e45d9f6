/*
 * Opens HKLM keys in the registry view that matches the installed service's architecture: 64-bit
 * on a 64-bit OS unless the 64-bit SOFTWARE\Ralmelix key has ServiceArch exactly "x86", otherwise
 * 32-bit. GetRegistryValue reads one value through that view.
 */
using Microsoft.Win32;
using System;

namespace Ralmelix.Core
{
    public class RegistryHelpers
    {
        public static RegistryKey GetRegistryKey()
        {
            return GetRegistryKey(null);
        }


        /// <summary>
        /// A null or empty keyPath returns the base key itself; a missing subkey returns null.
        /// </summary>
        public static RegistryKey GetRegistryKey(String keyPath)
        {
            var localMachineRegistry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem && !ServiceIsX86() ? RegistryView.Registry64 : RegistryView.Registry32);

            if (!string.IsNullOrEmpty(keyPath))
            {
                return localMachineRegistry.OpenSubKey(keyPath);
            }

            return localMachineRegistry;
        }

        private static bool ServiceIsX86()
        {
            // Always reads the 64-bit view, so the marker is found whatever this process's
            // bitness.
            using(RegistryKey localMachineRegistry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey configKey = localMachineRegistry.OpenSubKey(@"SOFTWARE\Ralmelix"))
            {
                return configKey != null && "x86".Equals(configKey.GetValue("ServiceArch") as string);
            }
        }

        public static object GetRegistryValue(string keyPath, string keyName)
        {
            using var registryKey = GetRegistryKey(keyPath);
            if(registryKey == null)
            {
                return null;
            }

            return registryKey.GetValue(keyName);
        }
    }
}
