using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Evmelix.Update
{
    /// <summary>
    /// Static access to stored setups, install paths and browser page setup through the Windows
    /// registry, plus INI file helpers.
    /// </summary>
    public class Registry
    {
        private const int smRemoteSession = 0x00001000;

        /// <summary>
        /// Evaluated once at type load; any non-zero result counts as a remote session.
        /// </summary>
        private static readonly bool _remoteSession = GetSystemMetrics(smRemoteSession) > 0;

        #region RDS

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int index);

        #endregion

        #region INI Methods
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        #endregion

        #region Registry Methods

        /// <summary>
        /// Base key for reading EVMELIX software settings.
        /// </summary>
        public const string KeyEvmelix = @"SOFTWARE\Health Communication Network\";
        /// <summary>
        /// Key for reading configuration-specific software settings.
        /// </summary>
        public const string KeyConfigurations = @"SOFTWARE\Health Communication Network\Configurations\";
        /// <summary>
        /// Key for reading MRU configuration settings.
        /// </summary>
        public const string KeyMedicalDirector = @"SOFTWARE\Health Communication Network\Medical Director\";

        /// <summary>
        /// Gets a value from a registry key.
        /// </summary>
        /// <param name="key">The registry path.</param>
        /// <param name="name">The name of the entry to find.</param>
        /// <param name="def">The default value to return.</param>
        /// <param name="localMachine">If true, get the value from local-machine, else get it from current-user.</param>
        /// <returns>The registry entry or default value.</returns>
        public static string GetRegistryString(string key, string name, string def, bool localMachine)
        {
            // A missing key returns null, not def; def applies only when the key exists without
            // the named value.
            using (RegistryKey regKey = Registry.OpenSubKey(key, localMachine))
            {
                return Registry.GetRegistryString(regKey, name, def);
            }
        }
        public static string GetRegistryString(RegistryKey key, string name, string def)
        {
            if (key != null)
            {
                // Non-string values come back as their ToString text, so a DWORD value reads as
                // decimal digits.
                return key.GetValue(name, def).ToString();
            }
            return null;
        }

        /// <summary>
        /// Sets a value in a registry key.
        /// </summary>
        /// <param name="key">The registry path.</param>
        /// <param name="name">The name of the entry to find.</param>
        /// <param name="value">The value to set the entry to.</param>
        /// <param name="localMachine">If true, get the value from local-machine, else get it from current-user.</param>
        /// <returns>True if the value was set in the registry, else false.</returns>
        public static bool SetRegistryString(string key, string name, string value, bool localMachine)
        {
            // Any exception while creating or writing the key is swallowed and reported as false.
            bool isSuccess = false;
            try
            {
                using (RegistryKey regKey = CreateSubKey(key, localMachine))
                {
                    isSuccess = SetRegistryString(regKey, name, value, localMachine);
                }
            }
            catch
            {
                // The user may not have permission to write the value.
            }
            return isSuccess;
        }
        /// <summary>
        /// localMachine is ignored here; the given key already fixes the hive.
        /// </summary>
        public static bool SetRegistryString(RegistryKey key, string name, string value, bool localMachine)
        {
            if (key != null)
            {
                key.SetValue(name, value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the names of sub-keys within a registry key.
        /// </summary>
        /// <param name="key">The registry path.</param>
        /// <param name="localMachine">
        /// If true, read sub-keys in local-machine registry, else read sub-keys in current-user registry.
        /// </param>
        /// <returns>The registry sub-key names.</returns>
        public static string[] GetSubKeyNames(string key, bool localMachine)
        {
            using (RegistryKey regKey = Registry.OpenSubKey(key, localMachine))
            {
                // A missing key yields an empty array, so callers can enumerate without a null
                // check.
                if (regKey != null)
                {
                    return regKey.GetSubKeyNames();
                }
                return new string[] { };
            }
        }

        /// <summary>
        /// Opens a read-only sub-key.
        /// </summary>
        /// <param name="key">The registry path of the key.</param>
        /// <param name="localMachine">
        /// If true, open the sub-key in local-machine registry, else open it in current-user registry.
        /// </param>
        /// <returns>The registry sub-key.</returns>
        public static RegistryKey OpenSubKey(string key, bool localMachine)
        {
            return OpenSubKey(key, localMachine, false);
        }

        /// <summary>
        /// Returns null when the key does not exist.
        /// </summary>
        public static RegistryKey OpenSubKey(string key, bool localMachine, bool writable)
        {
            if (!localMachine)
            {
                return Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key, writable);
            }
            return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, writable);
        }

        /// <summary>
        /// Create a sub-key.
        /// </summary>
        /// <param name="key">The registry path of the key.</param>
        /// <param name="localMachine">
        /// If true, create the sub-key in local-machine registry, else create it in current-user registry.
        /// </param>
        /// <returns>The registry sub-key.</returns>
        public static RegistryKey CreateSubKey(string key, bool localMachine)
        {
            // Opens the key for writing, creating it if absent; throws when the hive cannot be
            // written.
            if (!localMachine)
            {
                return Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key);
            }
            return Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key);
        }

        private static string _hcninstmngrPath;

        /// <summary>
        /// Null means not read yet; any failure, including a missing key, is cached as an empty
        /// string and not retried.
        /// </summary>
        public static string GetHcninstmngrPath()
        {
            if (_hcninstmngrPath == null)
            {
                try
                {
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Health Communication Network\EVMELIXInstMngr\"))
                        _hcninstmngrPath = key.GetValue("Path", "").ToString();
                }
                catch
                {
                    _hcninstmngrPath = "";
                }
            }
            return _hcninstmngrPath;
        }

        #endregion

        #region MRU

        public static string MRU
        {
            // Defaults to setup "01" when the value is missing. Read from the local machine, or
            // from the current user in a remote session.
            get { return Registry.GetRegistryString(@"SOFTWARE\Health Communication Network\MRUList\Medical Director", "Configuration", "01", !_remoteSession); }
        }

        public static string MRUServer
        {
            get { return Registry.GetServer(MRU); }
        }

        public static string MRUDatabase
        {
            get { return Registry.GetDatabase(MRU); }
        }

        public static string MRUDescription
        {
            // Always reads the local machine, even when MRU itself came from the current user.
            get { return Registry.GetRegistryString(Registry.KeyConfigurations + MRU, "Description", "", true); }
        }

        #endregion
        #region Configuration Methods

        public static string GetServer(string configId)
        {
            return Registry.GetRegistryString(Registry.KeyConfigurations + configId, "Server", "", true);
        }

        public static string[] GetConfigurationIDs()
        {
            return GetSubKeyNames(KeyConfigurations, true);
        }

        public static string GetConfigurationDescription(string configId)
        {
            return Registry.GetRegistryString(Registry.KeyConfigurations + configId, "Description", "", true);
        }

        public static string GetDatabase(string configId)
        {
            return Registry.GetRegistryString(Registry.KeyConfigurations + configId, "Database", "", true);
        }

        public static string GetDmsServer(string configId)
        {
            // Reads the same Server value as GetServer.
            return Registry.GetServer(configId);
        }

        public static string GetDmsDatabase(string configId)
        {
            return Registry.GetRegistryString(Registry.KeyConfigurations + configId, "DocumentDatabase", "", true);
        }

        public static string GetDmsLibrary(string configId)
        {
            return Registry.GetRegistryString(Registry.KeyConfigurations + configId, "DocumentLibrary", "", true);
        }

        public static string GetEspServer(string configId)
        {
            return Registry.GetRegistryString(Registry.KeyConfigurations + configId, "ESPServer", "", true);
        }

        /// <summary>
        /// True only when the MRU setup id is exactly "99".
        /// </summary>
        public static bool CurrentConfigurationIsMobile { get { return Registry.MRU == MobilityConfiguration; } }
        public const string MobilityConfiguration = "99";

        #endregion

        #region InstallPath

        private static string _installPath;
        public static string EvmelixInstallPath
        {
            get
            {
                if (_installPath == null)
                {
                    // Cached once read; the default path applies both when the key exists without
                    // InstallDir and when the key is missing.
                    const string defaultInstallPath = @"C:\Program Files\Health Communication Network";
                    _installPath = Registry.GetRegistryString(Registry.KeyEvmelix, "InstallDir", defaultInstallPath, true) ?? defaultInstallPath;
                }
                return _installPath;
            }
        }

        private static string _exePath;
        public static string ExecutablePath
        {
            get
            {
                if (_exePath == null)
                {
                    _exePath = Path.Combine(EvmelixInstallPath, "Medical Director");
                }
                return _exePath;
            }
        }

        public static bool MdxClientInstalled
        {
            get
            {
                // Any value other than "0" counts as installed.
                return Registry.GetRegistryString(@"SOFTWARE\Health Communication Network\MDX", "ClientInstalled", "0", true) != "0";
            }
        }

        #endregion

        #region Page Setup

        private const uint IeZoomShrinkToFit = 100000;
        private const int DMPAPER_A4 = 9;
        private const int DMBIN_AUTO = 7;
        private const double MmToInchHundredthsMultiplier = 3.937d;

        /// <summary>
        /// Rounds to the nearest hundredth of an inch: 10 mm is 39.37, giving 39; 25 mm is 98.425,
        /// giving 98.
        /// </summary>
        private static int MmToInchHundredths(int mm)
        {
            return Convert.ToInt32(Math.Round(mm * Registry.MmToInchHundredthsMultiplier));
        }

        public static void IniWriteValue(string filePath, string section, string key, string value)
        {
            Registry.WritePrivateProfileString(section, key, value, filePath);
        }

        public static string IniReadValue(string filePath, string section, string key)
        {
            // The buffer holds 255 characters including the terminator, so longer values are cut
            // to 254; a missing key or file gives an empty string.
            var retVal = new StringBuilder(255);
            Registry.GetPrivateProfileString(section, key, "", retVal, 255, filePath);
            return retVal.ToString();
        }

        /// <summary>
        /// The defaults mean zero margins, empty header and footer, and shrink to fit on.
        /// </summary>
        public class IePageSettings
        {
            public double MarginBottom { get; set; }
            public double MarginTop { get; set; }
            public double MarginLeft { get; set; }
            public double MarginRight { get; set; }
            public string Footer { get; set; }
            public string Header { get; set; }
            public bool ShrinkToFit { get; set; }

            public IePageSettings()
            {
                MarginBottom = 0.0d;
                MarginTop = 0.0d;
                MarginLeft = 0.0d;
                MarginRight = 0.0d;
                Footer = "";
                Header = "";
                ShrinkToFit = true;
            }
        }

        /// <summary>
        /// Returns Internet Explorer page setup settings from the Windows Registry.
        /// </summary>
        /// <returns>Internet Explorer page-setup settings, or NULL if unsuccessful.</returns>
        public static IePageSettings GetIePageSettings()
        {
            IePageSettings ieSettings = null;

            // Get page settings, notes:
            // - Milimetres to 1/1000-th inch: * aprox 40, from Internet
            // - margins are defaulted to 75 0 15 in Windows XP
            using (RegistryKey regkeyPageSetup = Registry.OpenSubKey(@"Software\Microsoft\Internet Explorer\PageSetup", false))
            {
                // Returns null when the page setup key is absent. Margins are stored with a dot
                // whatever the user's culture, and text that is not a number throws.
                if (regkeyPageSetup != null)
                {
                    ieSettings = new IePageSettings()
                    {
                        Footer = Registry.GetRegistryString(regkeyPageSetup, "footer", ""),
                        Header = Registry.GetRegistryString(regkeyPageSetup, "header", ""),
                        MarginBottom = Convert.ToDouble(Registry.GetRegistryString(regkeyPageSetup, "margin_bottom", "0"), CultureInfo.InvariantCulture),
                        MarginTop = Convert.ToDouble(Registry.GetRegistryString(regkeyPageSetup, "margin_top", "0"), CultureInfo.InvariantCulture),
                        MarginLeft = Convert.ToDouble(Registry.GetRegistryString(regkeyPageSetup, "margin_left", "0"), CultureInfo.InvariantCulture),
                        MarginRight = Convert.ToDouble(Registry.GetRegistryString(regkeyPageSetup, "margin_right", "0"), CultureInfo.InvariantCulture),
                    };

                    // Get Print Shrink To Fit setting

                    using (RegistryKey regkeyZoom = Registry.OpenSubKey(@"Software\Microsoft\Internet Explorer\Zoom", false))
                    {
                        // Without a zoom key ShrinkToFit keeps its default of true; a missing
                        // ZoomFactor value also counts as shrink to fit, while any other stored
                        // factor turns it off.
                        if (regkeyZoom != null)
                        {
                            ieSettings.ShrinkToFit =
                                Convert.ToUInt32(
                                    Registry.GetRegistryString(regkeyZoom, "ZoomFactor", Registry.IeZoomShrinkToFit.ToString())
                                ) == Registry.IeZoomShrinkToFit;
                        }
                    }
                }
            }

            return ieSettings;
        }

        /// <summary>
        /// Sets Internet Explorer page setup settings in the Windows Registry, using 
        /// default page margins, headers and footers, paper size and orientation.
        /// </summary>
        public static bool SetIePageSettings(IePageSettings settings)
        {
            bool isSuccess = false;
            try
            {
                using (RegistryKey regKey = Registry.CreateSubKey(@"Software\Microsoft\Internet Explorer\PageSetup", false))
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("footer", settings.Footer);
                        regKey.SetValue("header", settings.Header);
                        regKey.SetValue("margin_bottom", settings.MarginBottom.ToString(CultureInfo.InvariantCulture));
                        regKey.SetValue("margin_top", settings.MarginTop.ToString(CultureInfo.InvariantCulture));
                        regKey.SetValue("margin_left", settings.MarginLeft.ToString(CultureInfo.InvariantCulture));
                        regKey.SetValue("margin_right", settings.MarginRight.ToString(CultureInfo.InvariantCulture));

                        regKey.Flush();

                        using (RegistryKey regkeyZoom = Registry.CreateSubKey(@"Software\Microsoft\Internet Explorer\Zoom", false))
                        {
                            if (regkeyZoom != null)
                            {
                                // Writes the factor GetIePageSettings compares against, or 0 so
                                // that shrink to fit reads back as off.
                                regkeyZoom.SetValue("ZoomFactor", settings.ShrinkToFit ? Registry.IeZoomShrinkToFit : 0, RegistryValueKind.DWord);

                                regkeyZoom.Flush();
                            }
                        }

                        // Success is reported once the page setup values are written, whether or
                        // not the zoom key opened.
                        isSuccess = true;
                    }
                }
            }
            catch
            {
                // The user may not have permission to write the registry values, but the 
                // reports (or other source of web browsing) can still work "fairly well".
            }
            return isSuccess;
        }
        #endregion
    }
}
