/*
 * Reads a named app setting through ConfigurationManager and converts it to the requested type.
 * One Get throws when the key is absent, the other substitutes a supplied default, and both then
 * go through Cast.
 */
using System;
using System.Configuration;

namespace OBMETRO.Configuration
{
    public class AppSettings
    {
        public static T Get<T>(string appSettingName)
        {
            object value = ConfigurationManager.AppSettings[appSettingName];

            if (value == null)
            {
                throw new ConfigurationErrorsException(string.Format("AppSetting \"{0}\" not present in web.config. ", appSettingName));
            }

            return Cast<T>(value);
        }

        public static T Get<T>(string appSettingName, T valueIfMissing)
        {
            object value = ConfigurationManager.AppSettings[appSettingName];

            if (value == null)
            {
                // The default is still passed through Cast, so it must be convertible to T.
                value = valueIfMissing;
            }

            return Cast<T>(value);
        }

        internal static T Cast<T>(object value)
        {
            try
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (InvalidCastException)
            {
                // Convert.ChangeType cannot produce a Guid, so a Guid target is parsed from the
                // value's text instead; every other failing type rethrows.
                if (typeof(T) == typeof(Guid))
                {
                    return (T)(object)new Guid(value.ToString());
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
