/*
 * Loads weather token settings from HKEY_LOCAL_MACHINE into static properties that the rest of the
 * program reads. Init must run before those properties are used. Until then they hold plain C#
 * defaults, which differ from the fallbacks Init applies. Each value is read separately, and a
 * failed read falls back to a fixed default, except the city code, which is left as it was.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Diagnostics;
using BRARIBEX.Debug.Log;
using BRARIBEX.Shell.Registry;

namespace BRARIBEX.WeatherService
{
    public class SettingManager
    {
        // Change the subkey if the registry path changed.
        private const string REG_SUBKEY_WEATHER_TOKEN = "Software\\BRARIBEX\\BRARIBEX_Weather\\Token";
        /// <summary>
        /// Value names under REG_SUBKEY_WEATHER_TOKEN; the three flag-like values are read as
        /// DWORDs and the city code as a string.
        /// </summary>
        private const string REG_TOKEN_IS_MY_LOCATION = "IsMyLocation";
        private const string REG_TOKEN_CITY_CODE = "CityCode";
        private const string REG_TOKEN_CONDITION_SP = "ConditionSP";
        private const string REG_TOKEN_USE_TW_JP_ADMIN_AREA = "UseTWJPAdminArea";

        /// <summary>
        /// Can be called again to reread the registry; each successful read overwrites the earlier
        /// value.
        /// </summary>
        public static void Init()
        {
            try
            {
                uint ret = 0;
               
                StringBuilder sbResult = null;
                // token
                if (RegManager.GetInstance().Registry.RegistryGetDWORD(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, SettingManager.REG_SUBKEY_WEATHER_TOKEN, SettingManager.REG_TOKEN_IS_MY_LOCATION, out ret))
                {
                    // Only exactly 1 means true; 0, 2 or any other stored number gives false.
                    SettingManager.IsTokenMyLocation = (ret == 1) ? true : false;
                }
                else
                {
                    // Applied when the value is missing or cannot be read.
                    SettingManager.IsTokenMyLocation = true;
                }
                // There is no else branch, so a failed read keeps the previous TokenCityCode,
                // which is null before any successful read.
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, SettingManager.REG_SUBKEY_WEATHER_TOKEN, SettingManager.REG_TOKEN_CITY_CODE, out sbResult))
                {
                    if (null != sbResult)
                    {
                        SettingManager.TokenCityCode = sbResult.ToString();
                    }
                }
                if (RegManager.GetInstance().Registry.RegistryGetDWORD(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, SettingManager.REG_SUBKEY_WEATHER_TOKEN, SettingManager.REG_TOKEN_CONDITION_SP, out ret))
                {
                    // The raw DWORD is stored unchanged, with no range check.
                    SettingManager.TokenConditionSP = ret ;
                }
                else
                {
                    SettingManager.TokenConditionSP = 0;
                }
                if (RegManager.GetInstance().Registry.RegistryGetDWORD(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, SettingManager.REG_SUBKEY_WEATHER_TOKEN, SettingManager.REG_TOKEN_USE_TW_JP_ADMIN_AREA, out ret))
                {
                    // As with IsMyLocation, only 1 turns the flag on.
                    SettingManager.UseTWJPAdminArea = (ret == 1) ? true : false;
                }
                else
                {
                    SettingManager.UseTWJPAdminArea = false;
                }
            }
            catch (Exception exc)
            {
                // The exception is logged and swallowed. Properties set before the failure keep
                // their new values, and those not yet reached keep their old ones.
                LogUtil.Error("[SettingManager] Init() exception raised: {0}, stack trace: {1}", exc, exc.StackTrace);
            }
        }

        /// <summary>
        /// Before Init runs this is false, the bool default; true is only the fallback Init applies
        /// when the read fails.
        /// </summary>
        public static bool IsTokenMyLocation { get; private set; } // default value is true

        public static string TokenCityCode { get; private set; }

        public static uint TokenConditionSP { get; private set; } // default value is 0

        public static bool UseTWJPAdminArea { get; private set; } // default value is false
    }
}
