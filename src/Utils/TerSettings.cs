/*
 * Holds the connection settings for the cloud services. Each property starts with a built-in
 * default, and the static constructor, which runs once before first use, may override these from
 * MarketConfiguration.ini files. It finds those files through the ini location stored in HKLM for
 * the assembly's major version, then the SysDir folder list in DdsMain.ini, and scans each listed
 * folder. Any error stops the loading, keeps the values set so far and is only logged.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace TerProAdmModule.Utils
{
    public static class TerSettings
    {
        /// <summary>
        /// Win32 ini reader. It copies the value, or lpDefault when the key is absent, into the
        /// buffer and returns the number of characters copied.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern UInt32 GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            int nSize,
            string lpFileName);

        private static string GetIniFileValue(string iniFile, string section, string name, string defaultValue)
        {
            StringBuilder retVal = new StringBuilder(2000);
            // A zero count, from an empty value with an empty default, returns defaultValue.
            // Values longer than the 2000-character buffer are cut short.
            if (GetPrivateProfileString(section, name, defaultValue, retVal, retVal.Capacity, iniFile) > 0)
            {
                return retVal.ToString();
            }

            return defaultValue;
        }

        /// <summary>
        /// Settings for environment
        /// </summary>
        public static string Environment { get; set; } = "PROD";

        /// <summary>
        /// Settings for Authority URL
        /// </summary>
        public static string AzureAdAuthorityUrl { get; set; } = "https://login.microsoftonline.com/";

        /// <summary>
        /// Settings for Base URL VMP
        /// </summary>
        public static string VmpBaseUrl { get; set; } = "https://connected.example/";

        /// <summary>
        /// Settings for VMP App Registrations
        /// </summary>
        public static string VmpWebApiAppIdUri { get; set; } = "https://collaborationapi.tenant.example/";

        /// <summary>
        /// Settings for Base URL data
        /// </summary>
        public static string DataApiUrl { get; set; } = "https://data.connected.example/";

        /// <summary>
        /// Settings for Base URL projects
        /// </summary>
        public static string ProjectsApiUrl { get; set; } = "https://projects.connected.example/";

        /// <summary>
        /// Settings for Base URL notifications
        /// </summary>
        public static string NotificationsApiUrl { get; set; } = "https://notifications.connected.example/";

        /// <summary>
        /// Read ClientID from system settings
        /// </summary>
        public static string ClientID { get; set; } = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// The assembly's major version, used both in the registry key path and in the default
        /// SysDir folder.
        /// </summary>
        private static int Version { get; set; }

        static TerSettings()
        {
            try
            {
                Version = Assembly.GetExecutingAssembly().GetName().Version.Major;

                // If the key is missing, rkInstallation is null and the GetValue call below
                // throws, so all defaults stay.
                using (RegistryKey rkInstallation = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Volue\Terrain\{Version}"))
                {
                    // When SysDir is absent, a folder built from the version is used; version 7,
                    // for example, gives C:\gemini\dds7\sys\market\nor.
                    var strAltenertiveFolders = GetIniFileValue(Path.Combine((string)rkInstallation.GetValue("IniFileLocation"), "DdsMain.ini"),
                                                                "FileLocations",
                                                                "SysDir",
                                                                $@"C:\gemini\dds{Version}\sys\market\nor");

                    // SysDir may list several folders separated by semicolons. A missing folder
                    // makes GetFiles throw, which ends the scan for every later folder.
                    foreach (var strFolder in strAltenertiveFolders.Split(';'))
                    {
                        foreach (string strFile in Directory.GetFiles(strFolder))
                        {
                            // The file name is matched without regard to case. When several
                            // folders hold the file, the one read last wins for each key it
                            // contains.
                            if (string.Equals(Path.GetFileName(strFile), "MarketConfiguration.ini", StringComparison.CurrentCultureIgnoreCase))
                            {
                                const string strSection = "GeminiConnectedConfig";
                                // Each key falls back to the property's current value, so a key
                                // absent from the file leaves that setting unchanged.
                                Environment = GetIniFileValue(strFile, strSection, nameof(Environment), Environment);
                                AzureAdAuthorityUrl = GetIniFileValue(strFile, strSection, "AzureADAuthority", AzureAdAuthorityUrl);
                                VmpWebApiAppIdUri = GetIniFileValue(strFile, strSection, "VMPWebApiAppIdUri", VmpWebApiAppIdUri);
                                VmpBaseUrl = GetIniFileValue(strFile, strSection, "VMP", VmpBaseUrl);
                                ProjectsApiUrl = GetIniFileValue(strFile, strSection, "ProjectsApi", ProjectsApiUrl);
                                DataApiUrl = GetIniFileValue(strFile, strSection, "DataApi", DataApiUrl);
                                NotificationsApiUrl = GetIniFileValue(strFile, strSection, "NotificationsApi", NotificationsApiUrl);
                                ClientID = GetIniFileValue(strFile, strSection, "ClientID", ClientID);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TerLogger.Logger.Error("Error loading TerSettings: ", ex);
            }
        }
    }
}
