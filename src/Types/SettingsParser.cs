using System;
using System.Configuration;
using System.Globalization;

namespace DataExchange.Types
{
    public static class SettingsParser
    {
        // the appSettings value converted to T; the default when missing or empty
        public static T GetAppSetting<T>(String key, T defaultValue)
        {
            String value = ConfigurationManager.AppSettings[key];
            if (String.IsNullOrEmpty(value))
                return defaultValue;
            // Invariant culture; a value that doesn't convert, such as 'yes' for Boolean, throws
            // FormatException.
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
