// Stand-in for the maker's Yaulw library: only the registry read that SMFTP calls.
using System;
using Microsoft.Win32;

namespace Yaulw.Registry
{
    public enum HKEYRoot
    {
        HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine
    }

    public static class RegKey
    {
        /// <summary>
        /// Reads keyName under root\subKey; defaultValue where the key or the value is missing
        /// </summary>
        public static T GetKey<T>(HKEYRoot root, string subKey, string keyName, T defaultValue)
        {
            using (var baseKey = RegistryKey.OpenBaseKey((RegistryHive)root, RegistryView.Default))
            using (var key = baseKey.OpenSubKey(subKey))
            {
                var value = key?.GetValue(keyName);
                return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
            }
        }
    }
}
