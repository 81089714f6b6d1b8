/*
 * Small helpers: a timestamp prefix for debug messages, and reading and writing string values
 * under HKEY_CURRENT_USER.
 */
using Microsoft.Win32;

namespace TerProAdmModule.Utils
{
    using System;

    public static class StringUtils
    {
        private const string FORMAT = "yyyy-MM-dd HH:mm:ss.fffffff";

        public static string ToDebugMsg(this string str)
        {
            // Prefixes the message with local time to seven fractional-second digits, followed by
            // a colon and a space.
            return string.Format("{0}: {1}", DateTime.Now.ToString(FORMAT), str);
        }

        public static string ReadReg(string key, string valuename, string defaultvalue)
        {
            // The default is returned when the key or the value is missing; any stored value is
            // turned into text with ToString.
            var ret = defaultvalue;
            RegistryKey reg = Registry.CurrentUser.OpenSubKey(key);
            if (reg != null)
            {
                object value = reg.GetValue(valuename);
                if (value != null)
                {
                    ret = value.ToString();
                }

                reg.Close();
            }

            return ret;
        }

        public static void WriteReg(string key, string valuename, Object value)
        {
            // Opens the key with write access, creating it and any missing parent keys if needed.
            RegistryKey reg = Registry.CurrentUser.CreateSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (reg != null)
            {
                reg.SetValue(valuename, value);
                reg.Close();
            }
        }
    }
}
