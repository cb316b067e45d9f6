/*
 * Reads from HKEY_LOCAL_MACHINE using the 64-bit view on 64-bit Windows, so a 32-bit process
 * avoids redirection. A null or empty path returns the hive root, and a missing subkey yields
 * null.
 */
using System;

using Microsoft.Win32;

namespace Ralmelix.Core
{
    public class RegistryHelpers
    {
		public static RegistryKey GetRegistryKey()
		{
			return GetRegistryKey(null);
		}

		public static RegistryKey GetRegistryKey(string keyPath)
		{
			var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64: RegistryView.Registry32);
			if (!string.IsNullOrEmpty(keyPath))
			{
				return key.OpenSubKey(keyPath);
			}

			return key;
		}

		public static object GetRegistryValue(string keyPath, string keyName)
		{
			var key = GetRegistryKey(keyPath);
			if (key == null)
			{
				return null;
			}

			return key.GetValue(keyName);
		}
    }
}
