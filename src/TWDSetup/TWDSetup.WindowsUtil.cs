/*
 * Stores string settings under two current-user registry keys and reads the machine GUID from the
 * local-machine cryptography key. SetRegedit mirrors each value to both keys. GetRegedit prefers
 * the first key, then the second, then the caller's default. Failures are logged or absorbed, so
 * callers get a default instead of an exception.
 */
using System;
using Microsoft.Win32;

namespace TWDSetup
{
    public static class WindowsUtil
    {
        private const string REG_NAME = "Software\\Zalvevex\\TWD: Survivors";
        private const string REG_NAME_ALT = "Software\\Zalvevex\\TWDLauncher";
        private const string REG_MACHINE_NAME = "SOFTWARE\\Microsoft\\Cryptography";

        public static void SetRegedit(string key, string value)
        {
            try
            {
                // If the first write throws, the second is skipped and the error is only logged.
                Write(REG_NAME, key, value);
                Write(REG_NAME_ALT, key, value);
            }
            catch (Exception ex)
            {
                Logger.Error("SaveToRegeditException", ex.Message);
            }
        }

        public static string GetRegedit(string key, string defaultValue)
        {
            try
            {
                var value = Read(REG_NAME, key);
                // An empty value in the first key counts as absent, so the second key is
                // consulted.
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }

                value = Read(REG_NAME_ALT, key);
                return string.IsNullOrEmpty(value) ? defaultValue : value;
            }
            catch
            {
                return defaultValue;
            }
        }

        private static void Write(string subKey, string name, string value)
        {
            // CreateSubKey opens the key writable, creating it and any missing parents.
            using (var key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                if (key == null)
                {
                    return;
                }

                // A null value is stored as an empty string, which GetRegedit then treats as
                // absent.
                key.SetValue(name, value ?? string.Empty);
            }
        }

        private static string Read(string subKey, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(subKey, false))
            {
                if (key == null)
                {
                    return string.Empty;
                }

                // A missing value yields an empty string; non-string values are converted with
                // ToString.
                var value = key.GetValue(name, string.Empty);
                return value == null ? string.Empty : value.ToString();
            }
        }

        public static string GetMachineID(string defaultValue)
        {
            try
            {
                // The 64-bit view is requested so that a 32-bit process reads the real key instead
                // of the redirected WOW6432Node copy.
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = localKey.OpenSubKey(REG_MACHINE_NAME, false))
                {
                    if (key == null)
                    {
                        return defaultValue;
                    }

                    var value = key.GetValue("MachineGuid");
                    if (value == null)
                    {
                        return defaultValue;
                    }

                    var id = value.ToString().Trim();

                    // Empty ids, and ids that are only zeros apart from separators, fall back to
                    // the default.
                    if (string.IsNullOrEmpty(id) || IsEmptyMachineGuid(id))
                    {
                        return defaultValue;
                    }

                    return id;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ReadFromRegeditException", ex.Message);
            }

            return defaultValue;
        }

        private static bool IsEmptyMachineGuid(string id)
        {
            // Hyphens and braces are stripped first, so a string made only of those characters
            // counts as empty.
            var normalized = id.Replace("-", "").Replace("{", "").Replace("}", "");
            if (normalized.Length == 0)
            {
                return true;
            }

            for (int i = 0; i < normalized.Length; i++)
            {
                if (normalized[i] != '0')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
