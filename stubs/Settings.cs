// Stand-in for the base library's configuration: the user's folder of this library, and settings
// kept under the current user's registry key of this library (Mono keeps the registry in a file).
using System;
using System.IO;
using Microsoft.Win32;

namespace SMARTInkBase
{
    public static class Config
    {
        public static string GetUserConfigDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObtaDor");
        }
    }

    public static class Settings
    {
        public const string SettingsKey = @"Software\ObtaDor";

        /// <summary> A null sub-key means the library's key itself. </summary>
        public static object GetSettingValue(string subKey, string name, object defaultValue)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath(subKey)))
            {
                return key != null ? key.GetValue(name, defaultValue) : defaultValue;
            }
        }

        /// <summary> The last two parameters belong to the host's change notification, which is not here. </summary>
        public static void SetSetting(string subKey, string name, object value, bool notify, object sender)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath(subKey)))
            {
                key.SetValue(name, value);
            }
        }

        private static string KeyPath(string subKey)
        {
            return subKey == null ? SettingsKey : SettingsKey + "\\" + subKey;
        }
    }

    public static class SettingsHelper
    {
        public static bool IsCorporateInstall()
        {
            var value = Settings.GetSettingValue(null, "CorporateInstall", 0);
            return value is int && (int)value == 1;
        }
    }
}
