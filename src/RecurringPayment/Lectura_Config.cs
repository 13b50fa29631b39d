/*
 * Reads and writes appSettings entries of the running executable's configuration file.
 * GetEntradaConfig falls back to a default when a value is missing or empty, SetEntradaConfig adds
 * a new key, and UpdateEntradaConfig overwrites an existing one.
 */
using System;
using System.Configuration;

namespace RecurringPayment
{
    class Lectura_Config
    {
        public static string GetEntradaConfig(string Key, string DefaultValue = "")
        {
            string strValueConfigKey = ConfigurationManager.AppSettings[Key];
            if (!String.IsNullOrEmpty(strValueConfigKey))
                return strValueConfigKey;

            return DefaultValue;
        }
        public static void SetEntradaConfig(string Key, string Value = "")
        {
            Configuration Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            Config.AppSettings.Settings.Add(Key, Value);
            Config.Save(ConfigurationSaveMode.Modified);
            // Refreshing the section makes the next AppSettings read return the saved value
            // instead of the cached one.
            ConfigurationManager.RefreshSection("appSettings");
        }
        public static void UpdateEntradaConfig(string Key, string Value)
        {
            Configuration Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The key must already exist, since the indexer returns no entry for a missing key.
            Config.AppSettings.Settings[Key].Value = Value;
            Config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
