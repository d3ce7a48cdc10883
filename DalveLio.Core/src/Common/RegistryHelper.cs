/*
 * Reads, writes and deletes registry keys and values through base keys opened for an explicit hive
 * and view. The instance methods take a flag that selects the 64-bit view only on a 64-bit OS;
 * they catch every exception and report the outcome as a bool. The static methods take a full key
 * path and split it into hive and subkey through GetRegistryBaseKeyFromKeyName. They then act on
 * the 64-bit and then the 32-bit view, and their exceptions reach the caller.
 */
using System;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace DalveLio.Core.Common
{
    public class RegistryHelper
    {
        private const string HkeyCurrentUser = "HKEY_CURRENT_USER";
        private const string HkeyLocalMachine = "HKEY_LOCAL_MACHINE";

        /// <summary>
        /// The key is split at its first backslash, and only the local-machine and current-user
        /// hive names are recognised, ignoring case. For example, "hkey_current_user\Software\A"
        /// gives CurrentUser with "Software\A". Any other prefix, or no backslash at all, treats
        /// the whole string as a path under LocalMachine.
        /// </summary>
        public bool DeleteRegistry(string registryKey, bool useTo64BitRegistry)
        {
            if (string.IsNullOrEmpty(registryKey))
            {
                return false;
            }

            int indexOfSplit = registryKey.IndexOf("\\");
            RegistryHive registryHive;
            string newRegistryKey;
            if (indexOfSplit >= 0)
            {
                string registryHiveString = registryKey.Substring(0, indexOfSplit);
                newRegistryKey = registryKey.Remove(0, indexOfSplit + 1);
                if (HkeyLocalMachine.Equals(registryHiveString, StringComparison.CurrentCultureIgnoreCase))
                {
                    registryHive = RegistryHive.LocalMachine;
                }
                else if (HkeyCurrentUser.Equals(registryHiveString, StringComparison.CurrentCultureIgnoreCase))
                {
                    registryHive = RegistryHive.CurrentUser;
                }
                else
                {
                    registryHive = RegistryHive.LocalMachine;
                    newRegistryKey = registryKey;
                }
            }
            else
            {
                registryHive = RegistryHive.LocalMachine;
                newRegistryKey = registryKey;
            }

            return DeleteRegistry(registryHive, newRegistryKey, useTo64BitRegistry);
        }

        /// <summary>
        /// Returns true when the key is absent afterwards, including when it never existed. It
        /// returns false on any exception, such as denied access or a key that still has subkeys,
        /// which DeleteSubKey refuses to delete.
        /// </summary>
        public bool DeleteRegistry(RegistryHive registryHive, string registryKey, bool useTo64BitRegistry)
        {
            bool isDeleted;
            try
            {
                RegistryKey registry;
                // This is a non-short-circuit & on two bools: the 64-bit view is chosen only when
                // both are true, and otherwise the process's default view is used.
                if (Environment.Is64BitOperatingSystem & useTo64BitRegistry)
                {
                    registry = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
                }
                else
                {
                    registry = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default);
                }

                // The opened handle only tests whether the key exists; it is closed before
                // DeleteSubKey runs.
                RegistryKey subKey = registry.OpenSubKey(registryKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.FullControl);
                if (subKey == null)
                {
                    isDeleted = true;
                }
                else
                {
                    subKey.Dispose();
                    registry.DeleteSubKey(registryKey);
                    isDeleted = true;
                }

                registry.Dispose();
            }
            catch
            {
                isDeleted = false;
            }
            
            return isDeleted;
        }

        /// <summary>
        /// Opens the key, creating it when missing, then stores registryValue as a string value.
        /// Returns true only after SetValue succeeds and false on any exception.
        /// </summary>
        public bool WriteToRegistry(RegistryHive registryHive, string registryKey, string registryName,
            string registryValue, bool writeTo64BitRegistry)
        {
            var isWriteSuccessful = false;
            try
            {
                RegistryKey registry;
                if (Environment.Is64BitOperatingSystem & writeTo64BitRegistry)
                {
                    registry = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
                }
                else
                {
                    registry = RegistryKey.OpenBaseKey(registryHive, RegistryView.Default);
                }

                RegistryKey subKey = registry.OpenSubKey(registryKey, RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.FullControl);
                if (subKey == null)
                {
                    subKey = registry.CreateSubKey(registryKey);
                }

                if (subKey != null)
                {
                    subKey.SetValue(registryName, registryValue);
                    subKey.Dispose();
                    isWriteSuccessful = true;
                }

                registry.Dispose();
            }
            catch
            {
                isWriteSuccessful = false;
            }

            return isWriteSuccessful;
        }



        /**
 * @brief Get value of the given key; look in the 64-bit registry view first, if not exist, then try the 32-bit view
 *
 * @param string key, the key including path, e.g. "HKEY_LOCAL_MACHINE\\SOFTWARE\\..."
 * @param string valueName, value name
 * @param object defaultValue, passed to the value lookup
 * @return the value, or null if it can't be found in either view
*/
        public static object GetRegistryValue(string key, string valueName, object defaultValue)
        {
            // A value counts as present only when its name matches an entry in the value list
            // exactly, case included; otherwise the 32-bit view is tried. An unknown hive prefix
            // throws FormatException from here.
            using (RegistryKey localRootKey = GetRegistryBaseKeyFromKeyName(RegistryView.Registry64, key, out String subKeyName))
            {
                using (RegistryKey subKey = localRootKey.OpenSubKey(subKeyName, false))
                {
                    if (subKey != null)
                    {
                        String[] valueNames = subKey.GetValueNames();
                        if (valueNames != null && Array.Exists(valueNames, delegate (String name) { return name.Equals(valueName); }))
                        {
                            return subKey.GetValue(valueName, defaultValue); // Value exist
                        }
                    }
                }
            }

            using (RegistryKey machineRootKey = GetRegistryBaseKeyFromKeyName(RegistryView.Registry32, key, out String machineSubKeyName))
            {
                using (RegistryKey subKey = machineRootKey.OpenSubKey(machineSubKeyName, false))
                {
                    if (subKey != null)
                    {
                        String[] valueNames = subKey.GetValueNames();
                        if (valueNames != null && Array.Exists(valueNames, delegate (String name) { return name.Equals(valueName); }))
                        {
                            return subKey.GetValue(valueName, defaultValue); // Value exist
                        }
                    }
                }
            }

            // This is reached when the key or the value is absent in both views; defaultValue is
            // not returned here.
            return null;
        }

        /// <summary>
        /// Picks the hive from the length of the name before the first backslash, then checks the
        /// whole prefix against the opened key's name, so a wrong prefix of the same length still
        /// fails.
        /// </summary>
        private static RegistryKey GetRegistryBaseKeyFromKeyName(RegistryView view, String keyName, out String subKeyName)
        {
            if (keyName == null)
                throw new ArgumentNullException("keyName");

            int basekeyEndIndex = keyName.IndexOf('\\');
            int basekeyNameLength = basekeyEndIndex != -1 ? basekeyEndIndex : keyName.Length;
            RegistryKey rootKey = null;
            RegistryHive? hive = null;

            switch (basekeyNameLength)
            {
                // These lengths match the standard hive names: HKEY_USERS has 10 characters,
                // HKEY_CURRENT_USER and HKEY_CLASSES_ROOT 17, HKEY_LOCAL_MACHINE 18,
                // HKEY_CURRENT_CONFIG 19 and HKEY_PERFORMANCE_DATA 21.
                case 10:
                    hive = RegistryHive.Users;
                    break;
                case 17:
                    // The seventh character separates the two 17-character names: 'L' in
                    // HKEY_CLASSES_ROOT and 'U' in HKEY_CURRENT_USER.
                    hive = Char.ToUpperInvariant(keyName[6]) == 'L' ? RegistryHive.ClassesRoot : RegistryHive.CurrentUser;
                    break;
                case 18:
                    hive = RegistryHive.LocalMachine;
                    break;
                case 19:
                    hive = RegistryHive.CurrentConfig;
                    break;
                case 21:
                    hive = RegistryHive.PerformanceData;
                    break;
            }

            if (hive != null)
                rootKey = RegistryKey.OpenBaseKey((RegistryHive)hive, view);

            if (rootKey != null)
            {
                // For example, "HKEY_LOCAL_MACHINE\SOFTWARE\A" opens LocalMachine and yields the
                // subkey "SOFTWARE\A", while a bare "HKEY_LOCAL_MACHINE" yields an empty subkey
                // name.
                if (keyName.StartsWith(rootKey.Name, StringComparison.OrdinalIgnoreCase))
                {
                    subKeyName = (basekeyEndIndex == -1 || basekeyEndIndex == keyName.Length) ? String.Empty : keyName.Substring(basekeyEndIndex + 1, keyName.Length - basekeyEndIndex - 1);
                    return rootKey;
                }

                // The root key is disposed here because on failure the caller receives no handle
                // to release.
                rootKey.Dispose();
            }
            // This is thrown for a null-free name whose prefix is unknown or mistyped; neither
            // static caller catches it.
            throw new FormatException("keyName format invalid");
        }

        /**
* @brief Set value of the given key in both the 64-bit and the 32-bit registry view, where the key exists
*
* @param string key, the key including path, e.g. "HKEY_LOCAL_MACHINE\\SOFTWARE\\..."
* @param string valueName, value name
* @param object value, the value to write
*/
        public static void SetRegistryValue(string key, string valueName, object value)
        {
            // Writes only where the key already exists in that view, creating nothing; a key
            // missing in both views is skipped without error.
            using (RegistryKey localRootKey = GetRegistryBaseKeyFromKeyName(RegistryView.Registry64, key, out String subKeyName))
            {
                using (RegistryKey subKey = localRootKey.OpenSubKey(subKeyName, true))
                {
                    if (subKey != null)
                    {
                        subKey.SetValue(valueName, value);
                    }
                }
            }

            // The 32-bit view is written whether or not the 64-bit write happened.
            using (RegistryKey machineRootKey = GetRegistryBaseKeyFromKeyName(RegistryView.Registry32, key, out String machineSubKeyName))
            {
                using (RegistryKey subKey = machineRootKey.OpenSubKey(machineSubKeyName, true))
                {
                    if (subKey != null)
                    {
                        subKey.SetValue(valueName, value);
                    }
                }
            }

            return;
        }
    }
}
