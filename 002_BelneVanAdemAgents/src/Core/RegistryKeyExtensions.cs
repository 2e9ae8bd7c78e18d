/*
 * Reads typed values from an open registry key by fetching the raw value first and then checking
 * its registry kind before converting it. A missing value always yields the caller's default or
 * null, and most kind mismatches fall back to that default too, while GetString throws instead.
 * GetBool and GetTimeSpan are built on GetDWord and GetString, so they follow those rules.
 */
using System;
using System.Runtime.Versioning;

using Microsoft.Win32;

namespace BelneVan.Adem.Agents.Core
{
    public static class RegistryKeyExtensions
    {
        public static string GetString(this RegistryKey key, string name, Func<string> defaultSelector)
        {
            var value = key.GetValue(name);

            if (value == null)
            {
                return defaultSelector();
            }

            // A value of another kind, such as a DWORD, raises an exception here instead of
            // falling back to the default.
            if (key.GetValueKind(name) != RegistryValueKind.String)
            {
                throw new ArgumentException($"Registry value '{name}' is not of string type.", "value");
            }

            return (string)value;
        }

        public static string GetNullableString(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);

            if (value == null)
            {
                return null;
            }

            // A value that is not a string is turned into text instead of being rejected, so a
            // DWORD of 5 gives "5".
            if (key.GetValueKind(name) != RegistryValueKind.String)
            {
                return value.ToString();
            }

            return (string)value;
        }

        public static int? GetNullableInt(this RegistryKey key, string name)
        {
            var value = key.GetValue(name);

            if (value == null)
            {
                return null;
            }

            return key.GetValueKind(name) == RegistryValueKind.DWord ? (int)value : 0;
        }

        public static string GetExpandedString(this RegistryKey key, string name, Func<string> defaultSelector)
        {
            // With option None, environment variables stay expanded, so a value holding %TEMP%
            // comes back with that variable's current value; a plain string kind reaches the
            // default below.
            var value = key.GetValue(name, null, RegistryValueOptions.None);

            if (value == null)
            {
                return defaultSelector();
            }

            if (key.GetValueKind(name) != RegistryValueKind.ExpandString)
            {
                return defaultSelector();
            }

            return (string)value;
        }

        public static int GetDWord(this RegistryKey key, string name, Func<int> defaultSelector)
        {
            var value = key.GetValue(name);

            if (value == null)
            {
                return defaultSelector();
            }

            if (key.GetValueKind(name) != RegistryValueKind.DWord)
            {
                return defaultSelector();
            }

            return (int)value;
        }

        public static bool GetBool(this RegistryKey key, string name, Func<bool> defaultSelector)
        {
            // The default becomes 1 or 0, and only a stored 1 reads as true, so a stored 2 gives
            // false.
            return key.GetDWord(name, () => defaultSelector() ? 1 : 0) == 1;
        }

        public static TimeSpan GetTimeSpan(this RegistryKey key, string name, Func<TimeSpan> defaultSelector)
        {
            // The default makes a round trip through ToString and Parse, so a stored value must be
            // in the same text form, such as "00:05:00"; unparsable text makes Parse throw.
            return TimeSpan.Parse(key.GetString(name, () => defaultSelector().ToString()));
        }

        public static bool? GetNullableBool(this RegistryKey key, string name, Func<bool?> defaultSelector = null)
        {
            defaultSelector ??= () => null;

            var value = key.GetValue(name);

            // DWORD values arrive as int and QWORD values as long, so both numeric cases are
            // needed; binary and multi-string values get the default.
            switch (value)
            {
                // Parse string "true", "false", "TRUE", "FALSE", etc.
                case string str when bool.TryParse(str, out var isTrue): 
                   return isTrue;
                
                case string _: 
                    return defaultSelector();

                // Zero as bool is false, all other values are true.
                case long longValue: 
                    return longValue != 0;
                
                case int intValue: 
                    return intValue != 0;

                default: 
                    return defaultSelector();
            }
        }
    }
}
