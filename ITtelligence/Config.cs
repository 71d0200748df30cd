using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace ITtelligence
{
    /// <summary>
    /// Reads the settings (appSettings) of the program's own App.config
    /// </summary>
    public class Config
    {
        /// <summary>
        /// The type a setting is read as. Boolean and Integer are the same types as Bool and Int.
        /// </summary>
        public enum ConfigValueType
        {
            String,
            Bool,
            Int,
            Boolean = Bool,
            Integer = Int
        }

        /// <summary>
        /// Gets a setting as the given type
        /// </summary>
        /// <param name="name">Name of the setting</param>
        /// <param name="defaultValue">Returned when the setting is missing</param>
        /// <param name="type">The type to read the value as; a value that does not convert throws</param>
        /// <param name="key">When not empty, the stored value is decrypted with Encryption641 and this key first</param>
        /// <returns>A string, bool or int, boxed</returns>
        public static object GetValue(string name, object defaultValue, ConfigValueType type, string key = "")
        {
            string value = ConfigurationManager.AppSettings[name];
            if (value == null)
            {
                return defaultValue;
            }
            if (key != "")
            {
                value = new Encryption641().Decrypt(value, key);
            }
            switch (type)
            {
                case ConfigValueType.Bool:
                    return Convert.ToBoolean(value);
                case ConfigValueType.Int:
                    return Convert.ToInt32(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Gets a setting that holds several entries separated by ';' (DN lists hold commas)
        /// </summary>
        /// <param name="name">Name of the setting</param>
        /// <returns>The entries, trimmed, blank ones left out; a missing setting gives an empty list</returns>
        public static List<string> GetMultiValue(string name)
        {
            string value = ConfigurationManager.AppSettings[name] ?? "";
            return value.Split(';').Select(entry => entry.Trim()).Where(entry => entry != "").ToList();
        }
    }
}
