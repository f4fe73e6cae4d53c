/*
 * Tests the sync between the app's saved weather and the tile values under the registry key Token.
 * SaveParis writes a city list and Paris's weather to storage, Tile writes registry values, and
 * Start with a token city code reads both. Depending on which update time is newer, either the
 * app's today is replaced from the tile or the tile is rewritten from the app. Further tests cover
 * unreadable tile values, my location's position and name taken from the registry, the ConditionSP
 * override and the UseTWJPAdminArea setting.
 */
namespace BRARIBEX.WeatherService.Tests
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using BRARIBEX.Shell.Registry;
    using Stubs;
    using Xunit;

    public class TokenSyncTests
    {
        private const string PARIS = "EUR|FR|FR012|PARIS";
        /// <summary>
        /// The code that the my-location city carries, passed as the token city code when my
        /// location is the tile's city.
        /// </summary>
        private const string MY_LOCATION = "BRARIBEX|MY|LOC|CODE";

        public TokenSyncTests()
        {
            TestService.Clean();
        }

        /// <summary>
        /// Saves the default list with Paris's five days dated as given, and my location's
        /// location code.
        /// </summary>
        private static DailyWeatherInfo[] SaveParis(DateTime updated, string locationCode = null)
        {
            TestService service = TestService.Start();
            CityWeather paris = service.GetCityWeather(PARIS);
            // Each field rises by i, so the tests can tell which saved day ended up where; day 0
            // is 5 C and 41 F current, 10 C and 50 F high, and 0 C and 32 F low.
            paris.RawForecasts = Enumerable.Range(0, 5).Select(i => new DailyWeatherInfo
            {
                DayOfWeek = i, Condition = WeatherCondition.Sunny, HighC = 10 + i, HighF = 50 + i, LowC = i, LowF = 32 + i, CurrentC = 5 + i, CurrentF = 41 + i,
            }).ToArray();
            paris.LastUpdateTime = paris.RealLastUpdateTime = updated;
            // Index 0 is my location; its location code is what the tile's CityCode is compared
            // with.
            service.GetCityInfo(0).LocationCode = locationCode;
            WeatherServiceSetting.SaveUserCityList(service.GetCityWeatherList().Select(c => c.City));
            // Writes straight to storage, so the next Start reads this state without any download.
            WeatherServiceSetting.SaveCityWeather(service.GetCityWeatherList());
            return paris.RawForecasts;
        }

        private static void Tile(DateTime updated, uint scale, string temperature, string low, string high)
        {
            // The time is stored without seconds, which is why the tests take their times from
            // ThisMinute, so round trips compare equal.
            TestService.SetRegistry("LastUpdateTime", string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}:{4}", updated.Year, updated.Month, updated.Day, updated.Hour, updated.Minute));
            TestService.SetRegistry("TemperatureScale", scale);
            TestService.SetRegistry("Temperature", temperature);
            TestService.SetRegistry("TemperatureLow", low);
            TestService.SetRegistry("TemperatureHigh", high);
            // Written as a DWORD, as are TemperatureScale and the other uint values that
            // SetRegistry is given.
            TestService.SetRegistry("Condition", 3u);
        }

        private static string Registry(string valueName)
        {
            StringBuilder value;
            RegManager.GetInstance().Registry.RegistryGetString(BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, @"Software\BRARIBEX\BRARIBEX_Weather\Token", valueName, out value);
            return value.ToString();
        }

        private static DateTime ThisMinute()
        {
            DateTime now = DateTime.Now;
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        }

        [Fact]
        public void ATileNewerByOneDayShiftsTheForecastsAndGivesTodayItsValues()
        {
            DateTime tileTime = ThisMinute();
            DailyWeatherInfo[] saved = SaveParis(tileTime.AddDays(-1));
            // Scale 0 with a tile a day newer than the saved weather.
            Tile(tileTime, 0, "20", "-15", "25");

            CityWeather paris = TestService.Start(tokenCityCode: PARIS).GetCityWeather(PARIS);

            DailyWeatherInfo today = paris.Forecasts[0];
            // The saved days shift by one, so today is saved day 1, with day of week 1 and
            // Fahrenheit values 42, 33 and 51. Only the Celsius fields take the tile's 20, -15 and
            // 25.
            Assert.Equal(new[] { 1, 20, -15, 25, 42, 33, 51 }, new[] { today.DayOfWeek, today.CurrentC, today.LowC, today.HighC, today.CurrentF, today.LowF, today.HighF });
            Assert.Equal(WeatherCondition.PartlySunny, today.Condition);
            Assert.Equal(saved[2].HighC, paris.Forecasts[1].HighC);
            // Both update times become the tile's time.
            Assert.Equal(tileTime, paris.LastUpdateTime);
            Assert.Equal(tileTime, paris.RealLastUpdateTime);
        }

        [Fact]
        public void ARoundAfterTheShiftEndsByItselfAndTheShiftedCityReadsBackADayLater()
        {
            using (WeatherServer server = new WeatherServer())
            {
                DateTime tileTime = ThisMinute();
                DailyWeatherInfo[] saved = SaveParis(tileTime.AddDays(-1));
                Tile(tileTime, 0, "3", "-2", "4");
                TestService service = TestService.Start(tokenCityCode: PARIS, server: server.BaseUrl);
                // The expected result is ACUR_ERROR, but the round must finish.
                Assert.Equal(AllCityUpdateResult.ACUR_ERROR, service.Round());

                CityWeather paris = TestService.Start().GetCityWeather(PARIS);
                // The saved list already starts at saved day 1, so dating it back one more day
                // drops that day and leaves days 2 to 4; the round did not overwrite Paris.
                paris.LastUpdateTime = paris.LastUpdateTime.AddDays(-1);
                Assert.Equal(new[] { saved[2].HighC, saved[3].HighC, saved[4].HighC }, paris.Forecasts.Select(day => day.HighC));
            }
        }

        [Fact]
        public void AnAppNewerThanTheTileWritesItsTodayBack()
        {
            DateTime appTime = ThisMinute();
            SaveParis(appTime);
            // The tile is a day older, with scale 1, so the app writes its own today back.
            Tile(appTime.AddDays(-1), 1, "20", "15", "25");

            TestService.Start(tokenCityCode: PARIS);

            // The values written back are day 0's Fahrenheit values 41, 32 and 50, matching scale
            // 1, together with the app's update time and the Sunny condition.
            Assert.Equal(new[] { "41", "32", "50" }, new[] { Registry("Temperature"), Registry("TemperatureLow"), Registry("TemperatureHigh") });
            Assert.Equal(string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}:{4}", appTime.Year, appTime.Month, appTime.Day, appTime.Hour, appTime.Minute), Registry("LastUpdateTime"));
            uint condition;
            RegManager.GetInstance().Registry.RegistryGetDWORD(BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, @"Software\BRARIBEX\BRARIBEX_Weather\Token", "Condition", out condition);
            Assert.Equal((uint)WeatherCondition.Sunny, condition);
        }

        [Fact]
        public void AMissingOrUnparseableTileValueSyncsNothing()
        {
            DateTime tileTime = ThisMinute();
            SaveParis(tileTime.AddDays(-1));
            // An unreadable temperature stops the sync: Paris keeps its saved date and its current
            // 5 C.
            Tile(tileTime, 0, "warm", "15", "25");
            CityWeather paris = TestService.Start(tokenCityCode: PARIS).GetCityWeather(PARIS);
            Assert.Equal(tileTime.AddDays(-1), paris.LastUpdateTime);
            Assert.Equal(5, paris.RawForecasts[0].CurrentC);

            TestService.Clean();
            SaveParis(tileTime);
            Tile(tileTime.AddDays(-1), 0, "20", "15", "25");
            // The scale written as a string instead of a DWORD also stops the write-back, so the
            // tile keeps "20".
            TestService.SetRegistry("TemperatureScale", "0");
            TestService.Start(tokenCityCode: PARIS);
            Assert.Equal("20", Registry("Temperature"));
        }

        [Fact]
        public void MyLocationTakesTheTilesPositionAndNameWhenTheCodesMatch()
        {
            SaveParis(ThisMinute(), "loc:TAIPEI");
            // The tile's code matches my location's saved location code, so its position and name
            // are taken.
            TestService.SetRegistry("CityCode", "loc:TAIPEI");
            TestService.SetRegistry("Latitude", "25.033");
            TestService.SetRegistry("Longitude", "121.565");
            TestService.SetRegistry("CityName", "Taipei");
            CityInfo myLocation = TestService.Start(tokenCityCode: MY_LOCATION).GetCityInfo(0);
            Assert.Equal(new object[] { 25.033, 121.565, "Taipei" }, new object[] { myLocation.Latitude, myLocation.Longitude, myLocation.CityName });

            // The my-location code itself also counts as a match, and the name is taken.
            TestService.SetRegistry("CityCode", MY_LOCATION);
            TestService.SetRegistry("CityName", "Taipei City");
            Assert.Equal("Taipei City", TestService.Start(tokenCityCode: MY_LOCATION).GetCityInfo(0).CityName);

            // A different location code takes nothing, and the name falls back to the placeholder.
            TestService.SetRegistry("CityCode", "loc:PARIS");
            Assert.Equal("<<My location>>", TestService.Start(tokenCityCode: MY_LOCATION).GetCityInfo(0).CityName);
        }

        [Fact]
        public void ConditionSPOverridesTodayOfTheTokensCity()
        {
            using (WeatherServer server = new WeatherServer())
            {
                // Each call starts from clean storage, marks Paris as the token city and runs one
                // round from a Tokyo-area position.
                Func<uint, uint, TestService> round = (isMyLocation, conditionSP) =>
                {
                    TestService.Clean();
                    TestService.SetRegistry("IsMyLocation", isMyLocation);
                    TestService.SetRegistry("CityCode", PARIS);
                    TestService.SetRegistry("ConditionSP", conditionSP);
                    return TestService.Updated(server.BaseUrl, 35.69, 139.69);
                };
                Func<TestService, WeatherCondition[]> todays = service => new[] { service.GetCityWeather(0), service.GetCityWeather(PARIS) }.Select(c => c.Forecasts[0].Condition).ToArray();

                // With IsMyLocation 1 the override lands on my location and Paris keeps the
                // server's condition; with 0 it lands on Paris. Value 44 leaves both cities
                // unchanged.
                Assert.Equal(new[] { WeatherCondition.NightClear, WeatherCondition.IntermittentClouds }, todays(round(1, 33)));
                Assert.Equal(new[] { WeatherCondition.Sunny, WeatherCondition.NightMostlyCloudyWithFlurries }, todays(round(0, 43)));
                Assert.Equal(new[] { WeatherCondition.Sunny, WeatherCondition.IntermittentClouds }, todays(round(0, 44)));
            }
        }

        [Fact]
        public void UseTWJPAdminAreaNamesATaiwaneseLocationByItsAdminArea()
        {
            using (WeatherServer server = new WeatherServer())
            {
                // Stored as a DWORD before the first round, so the service sees it on Start.
                TestService.SetRegistry("UseTWJPAdminArea", 1u);
                TestService service = TestService.Updated(server.BaseUrl, 25.03, 121.56);
                Assert.Equal("Taipei City", service.GetCityInfo(0).CityName);

                LocationService.LocationService.DevicePosition = (48.86, 2.35);
                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());
                // After moving to Paris the name is the plain city name, so the setting changes
                // only the name of the Taiwanese location.
                Assert.Equal("Paris", service.GetCityInfo(0).CityName);
            }
        }
    }
}
