/*
 * Points the current user's Internet Settings at a proxy auto-config URL and later restores them.
 * SetProxy saves the earlier AutoConfigURL and ProxyEnable values in application settings only
 * while the ResetProxy flag is clear, so repeated calls keep the first originals. ResetProxy
 * writes those values back once and clears the flag. Both notify WinINet that settings changed and
 * then refresh.
 */
using System;
using Microsoft.Win32;
using SeltaVan.Properties;

namespace SeltaVan
{
    public class ProxyRoutines
    {
        public static WinHttpCurrentUserIEProxyConfig GetProxy()
        {
            WinHttpCurrentUserIEProxyConfig config = new WinHttpCurrentUserIEProxyConfig();
            // Fills the structure with the current user's proxy configuration; the call's return
            // value is ignored.
            NativeMethods.WinHttpGetIEProxyConfigForCurrentUser(ref config);
            return config;
        }
        public static void SetProxy(string autoConfigURL)
        {
            Logger.Instance.LogInfo("ProxyRoutines", "SetProxy("+ autoConfigURL +") ...");
            using RegistryKey internetSettingsRegistryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings",true);
            // The flag is saved with the settings, so the originals survive a restart until
            // ResetProxy runs.
            if (!Settings.Default.ResetProxy)
            {
                // Missing registry values fall back to an empty string and 0.
                Settings.Default.AutoConfigURL = (string)internetSettingsRegistryKey.GetValue("AutoConfigURL",string.Empty);
                Settings.Default.ProxyEnable = (int)internetSettingsRegistryKey.GetValue("ProxyEnable",0);
                Settings.Default.ResetProxy = true;
                Settings.Default.Save();
            }
            internetSettingsRegistryKey.SetValue("AutoConfigURL", autoConfigURL);
            // Setting ProxyEnable to 0 turns off any manual proxy, leaving the auto-config URL in
            // charge.
            internetSettingsRegistryKey.SetValue("ProxyEnable", 0);
            // SETTINGS_CHANGED followed by REFRESH makes running WinINet clients reload the new
            // values.
            NativeMethods.InternetSetOption(IntPtr.Zero, InternetOption.INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            NativeMethods.InternetSetOption(IntPtr.Zero, InternetOption.INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
        public static void ResetProxy()
        {
            if (Settings.Default.ResetProxy)
            {
                // The flag is cleared and saved before the registry is written back.
                Settings.Default.ResetProxy = false;
                Settings.Default.Save();
                using RegistryKey internetSettingsRegistryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
                internetSettingsRegistryKey.SetValue("AutoConfigURL", Settings.Default.AutoConfigURL);
                internetSettingsRegistryKey.SetValue("ProxyEnable", Settings.Default.ProxyEnable);
                NativeMethods.InternetSetOption(IntPtr.Zero, InternetOption.INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                NativeMethods.InternetSetOption(IntPtr.Zero, InternetOption.INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
        }
    }

}
