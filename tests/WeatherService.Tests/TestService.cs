namespace BRARIBEX.WeatherService.Tests
{
    using System;
    using System.Globalization;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using BRARIBEX.Shell.Registry;
    using Xunit;

    /// <summary>
    /// A service of a test's own; WeatherService's constructor is protected.
    /// </summary>
    internal sealed class TestService : WeatherService
    {
        /// <summary>
        /// Empties isolated storage and the registry and turns the device's location off.
        /// </summary>
        public static void Clean()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            foreach (string file in store.GetFileNames("*"))
            {
                store.DeleteFile(file);
            }
            BRARIBEXRegistry.s_Values.Clear();
            LocationService.LocationService.DevicePosition = null;
        }

        /// <summary>
        /// Sets the UI culture and starts a new service from what storage and registry hold.
        /// </summary>
        public static TestService Start(string culture = "en-US", string tokenCityCode = null, string server = null)
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            TestService service = new TestService();
            service.Init(tokenCityCode);
            if (server != null)
            {
                service.UpdateAPI(server + "lat-lon-search.asp", server + "forecast-data_v3.asp", server + "city-find.asp", server + "weather-data.asp");
            }
            return service;
        }

        /// <summary>
        /// Puts the device at a position and starts a service whose first round with the server
        /// succeeds.
        /// </summary>
        public static TestService Updated(string server, double latitude, double longitude)
        {
            LocationService.LocationService.DevicePosition = (latitude, longitude);
            TestService service = Start(server: server);
            Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());
            return service;
        }

        /// <summary>
        /// Runs OnlineUpdate and gives the result of the round.
        /// </summary>
        public AllCityUpdateResult Round(bool allowUseLocation = true)
        {
            TaskCompletionSource<AllCityUpdateResult> finished = new TaskCompletionSource<AllCityUpdateResult>();
            Delegate_AllCityWeatherUpdateFinished handler = result => finished.TrySetResult(result);
            OnAllCityWeatherUpdateFinished += handler;
            Task.Run(() => OnlineUpdate(allowUseLocation));
            Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(90)), "the round did not finish");
            OnAllCityWeatherUpdateFinished -= handler;
            return finished.Task.Result;
        }

        public static void SetRegistry(string valueName, object value, string subKey = @"Software\BRARIBEX\BRARIBEX_Weather\Token")
        {
            if (value is uint)
            {
                RegManager.GetInstance().Registry.RegistrySetDWORD(BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, subKey, valueName, (uint)value);
            }
            else
            {
                RegManager.GetInstance().Registry.RegistrySetString(BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, subKey, valueName, (string)value);
            }
        }
    }
}
