/*
 * Runs update rounds against the WeatherServer stub and against ReplyServer instances that reply
 * badly or never reply. The device position is set in LocationService, then TestService.Round
 * starts OnlineUpdate and waits for its finished event. The tests cover per-city events, forecasts
 * parsed from the server's table, weather saved and restored, the skipped download within ten
 * minutes, my location's fallback to a stored position, connection failures, timeouts and saving
 * in the middle of a round. Two helpers, Download and Reply, test the unit, range and day rules of
 * a single reply. The last test checks how Forecasts shifts saved days by their age.
 */
namespace BRARIBEX.WeatherService.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Stubs;
    using Xunit;

    public class OnlineUpdateTests
    {
        /// <summary>
        /// The XML namespace that Reply puts on its root element.
        /// </summary>
        private const string ADC = "http://www.accuweather.com";

        public OnlineUpdateTests()
        {
            // Also clears DevicePosition, so a test that needs a position sets one itself.
            TestService.Clean();
        }

        /// <summary>
        /// Checks five days against the server's table: day i is i degrees warmer than today, and
        /// a later day's current temperature is the mean of its high and low.
        /// </summary>
        private static void AssertServerWeather(WeatherServer.City city, DailyWeatherInfo[] days)
        {
            Assert.Equal(5, days.Length);
            for (int i = 0; i < 5; i++)
            {
                // Example: with HighC 20 and LowC 10, day 2 has high 22 and low 12, and a current
                // temperature of (20 + 10 + 4) / 2 = 17 through integer division.
                int highF = WeatherServer.ToFahrenheit(city.HighC + i), lowF = WeatherServer.ToFahrenheit(city.LowC + i);
                Assert.Equal((int)DateTime.Today.AddDays(i).DayOfWeek, days[i].DayOfWeek);
                Assert.Equal((WeatherCondition)city.Condition, days[i].Condition);
                Assert.Equal(new[] { city.HighC + i, highF, city.LowC + i, lowF }, new[] { days[i].HighC, days[i].HighF, days[i].LowC, days[i].LowF });
                // Only day 0 carries the server's own current temperature; later days are expected
                // to use the midpoint of high and low.
                Assert.Equal(i == 0 ? city.CurrentC : (city.HighC + city.LowC + 2 * i) / 2, days[i].CurrentC);
                Assert.Equal(i == 0 ? WeatherServer.ToFahrenheit(city.CurrentC) : (highF + lowF) / 2, days[i].CurrentF);
            }
        }

        private static WeatherServer.City ServerCity(CityWeather cityWeather)
        {
            // The table holds plain codes, so cities are matched by CityCodeForQuery; Single
            // throws unless exactly one entry matches.
            return WeatherServer.Cities.Single(c => c.Code == cityWeather.City.CityCodeForQuery);
        }

        [Fact]
        public void ARoundDownloadsEveryCityAndMyLocation()
        {
            using (WeatherServer server = new WeatherServer())
            {
                // The server table resolves this position to Seattle, entry 4, as checked below.
                LocationService.LocationService.DevicePosition = (47.61, -122.33);
                TestService service = TestService.Start(server: server.BaseUrl);
                List<string> updated = new List<string>();
                service.OnCityWeatherUpdated += cityWeather => updated.Add(cityWeather.City.CityCode);

                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());

                // Both sides are sorted, so the order of the events doesn't matter, but a city
                // updated twice or not at all fails the comparison.
                Assert.Equal(service.GetCityWeatherList().Select(c => c.City.CityCode).OrderBy(c => c), updated.OrderBy(c => c));
                // Index 0 is my location, whose code comes from the position rather than from the
                // table, so it is checked on its own.
                foreach (CityWeather cityWeather in service.GetCityWeatherList().Skip(1))
                {
                    AssertServerWeather(ServerCity(cityWeather), cityWeather.Forecasts);
                }
                CityWeather myLocation = service.GetCityWeather(0);
                AssertServerWeather(WeatherServer.Cities[4], myLocation.Forecasts);
                Assert.Equal("Seattle", myLocation.City.CityName);
                Assert.Equal("loc:SEATTLE", myLocation.City.LocationCode);
                // The location code is URL-encoded in the details link, so ':' becomes %3A.
                Assert.Equal(server.BaseUrl + "details?location=loc%3ASEATTLE", myLocation.MoreDetailOnlineURL);
            }
        }

        [Fact]
        public void TheRoundsWeatherIsSavedAndRestored()
        {
            using (WeatherServer server = new WeatherServer())
            {
                // Updated runs a first round from a Taipei position; the fresh service then reads
                // only what that round saved.
                TestService service = TestService.Updated(server.BaseUrl, 25.03, 121.56);

                TestService fresh = TestService.Start();
                foreach (CityWeather saved in service.GetCityWeatherList())
                {
                    CityWeather restored = fresh.GetCityWeather(saved.City.CityCode);
                    Assert.True(saved.Forecasts.Zip(restored.Forecasts).All(pair => pair.First.InfoEquals(pair.Second)));
                    // Times are compared within one millisecond rather than exactly.
                    Assert.Equal(saved.LastUpdateTime, restored.LastUpdateTime, TimeSpan.FromMilliseconds(1));
                    Assert.Equal(saved.RealLastUpdateTime, restored.RealLastUpdateTime, TimeSpan.FromMilliseconds(1));
                }
                CityInfo myLocation = fresh.GetCityInfo(0);
                Assert.Equal(new object[] { "Taipei", 25.03, 121.56, "loc:TAIPEI" }, new object[] { myLocation.CityName, myLocation.Latitude, myLocation.Longitude, myLocation.LocationCode });
                Assert.Equal(service.GetCityWeather(0).MoreDetailOnlineURL, fresh.GetCityWeather(0).MoreDetailOnlineURL);
            }
        }

        [Fact]
        public void ASecondRoundWithinTenMinutesTakesTheFakeDownload()
        {
            using (WeatherServer server = new WeatherServer())
            {
                TestService service = TestService.Updated(server.BaseUrl, 48.86, 2.35);
                CityWeather tokyo = service.GetCityWeather("ASI|JP|JA041|TOKYO");
                // Both times are read before the second round, from the same instance that round
                // updates.
                DateTime real = tokyo.RealLastUpdateTime, last = tokyo.LastUpdateTime;

                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());

                // No real download: RealLastUpdateTime stays, while LastUpdateTime still moves
                // forward.
                Assert.Equal(real, tokyo.RealLastUpdateTime);
                Assert.True(tokyo.LastUpdateTime > last);
            }
        }

        [Fact]
        public void MyLocationTakesTheStoredPositionOrFails()
        {
            using (WeatherServer server = new WeatherServer())
            {
                // This round stores Taipei's position; the device position is cleared afterwards,
                // so only the stored position remains.
                TestService.Updated(server.BaseUrl, 25.03, 121.56);
                LocationService.LocationService.DevicePosition = null;
                TestService service = TestService.Start();
                // FreePort gives a port that nothing listens on, so every request to it is
                // refused.
                string closed = "http://127.0.0.1:" + WeatherServer.FreePort() + "/city-find.asp";
                // The city-find address is closed and the first argument is empty, yet with the
                // stored position the round is expected to succeed and keep the Taipei name.
                service.UpdateAPI("", server.BaseUrl + "forecast-data_v3.asp", closed, server.BaseUrl + "weather-data.asp");
                DateTime before = service.GetCityWeather(0).RealLastUpdateTime;

                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round(false));
                Assert.True(service.GetCityWeather(0).RealLastUpdateTime > before);
                Assert.Equal("Taipei", service.GetCityInfo(0).CityName);

                // After Clean there is neither a stored nor a device position, so my location must
                // fail with exactly one geoposition error.
                TestService.Clean();
                service = TestService.Start(server: server.BaseUrl);
                List<SingleCityUpdateError> failures = new List<SingleCityUpdateError>();
                service.OnCityWeatherUpdateFailed += (cityWeather, error) => failures.Add(error);
                Assert.Equal(AllCityUpdateResult.ACUR_ERROR, service.Round());
                Assert.Equal(new[] { SingleCityUpdateError.SCUE_ERROR_UPDATE_GEOPOSITION }, failures);
            }
        }

        [Fact]
        public void AClosedServerOrABadReplyFailsTheCity()
        {
            LocationService.LocationService.DevicePosition = (48.86, 2.35);
            // All four service URLs point to a closed port, giving a connection failure for the
            // round and an update error for each city other than my location.
            TestService service = TestService.Start(server: "http://127.0.0.1:" + WeatherServer.FreePort() + "/");
            Assert.Equal(AllCityUpdateResult.ACUR_ERROR_CONNECTION_FAILED, service.Round());
            Assert.All(service.GetCityWeatherList().Skip(1), c => Assert.Equal(SingleCityUpdateError.SCUE_ERROR_UPDATE_CITY_WEATHER, c.LastUpdateError));

            using (WeatherServer server = new WeatherServer())
            using (ReplyServer bad = new ReplyServer(request => request.Url.Query.Contains("TOKYO") ? "not xml" :
                "<weather><forecast><day number=\"1\"><name>Mon</name><condition icon=\"1\"/><high c=\"1\" f=\"34\"/><low c=\"0\" f=\"32\"/></day></forecast></weather>"))
            {
                TestService.Clean();
                service = TestService.Updated(server.BaseUrl, 48.86, 2.35);
                CityWeather tokyo = service.GetCityWeather("ASI|JP|JA041|TOKYO"), paris = service.GetCityWeather("EUR|FR|FR012|PARIS");
                DailyWeatherInfo[] tokyoDays = tokyo.RawForecasts, parisDays = paris.RawForecasts;
                // Moves the real update an hour back so the next round downloads again instead of
                // taking the ten-minute shortcut.
                tokyo.RealLastUpdateTime = paris.RealLastUpdateTime = DateTime.Now.AddHours(-1);
                // Only the forecast URL points to the bad server.
                service.UpdateAPI("", bad.BaseUrl + "forecast-data_v3.asp", server.BaseUrl + "city-find.asp", server.BaseUrl + "weather-data.asp");

                Assert.Equal(AllCityUpdateResult.ACUR_ERROR, service.Round());
                Assert.Equal(SingleCityUpdateError.SCUE_ERROR_UPDATE_CITY_WEATHER, tokyo.LastUpdateError);
                Assert.Equal(SingleCityUpdateError.SCUE_ERROR_UPDATE_CITY_WEATHER, paris.LastUpdateError);
                // A failed city keeps the very same forecast array it had before.
                Assert.Same(tokyoDays, tokyo.RawForecasts);
                Assert.Same(parisDays, paris.RawForecasts);
            }
        }

        [Fact]
        public void ARoundWithoutAnAnswerTimesOutAndTheNextRoundRuns()
        {
            using (WeatherServer server = new WeatherServer())
            using (ReplyServer silent = new ReplyServer(request => null))
            {
                LocationService.LocationService.DevicePosition = (48.86, 2.35);
                TestService service = TestService.Start(server: silent.BaseUrl);
                Assert.Equal(AllCityUpdateResult.ACUR_TIME_OUT, service.Round());

                // Pointing the service at a working server must be enough for the next round to
                // succeed, so a timed-out round leaves nothing blocking.
                service.UpdateAPI("", server.BaseUrl + "forecast-data_v3.asp", server.BaseUrl + "city-find.asp", server.BaseUrl + "weather-data.asp");
                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());
            }
        }

        [Fact]
        public void ARoundWhoseLastDownloadEndsAsTheTimeoutFiresSucceeds()
        {
            using (WeatherServer server = new WeatherServer())
            {
                LocationService.LocationService.DevicePosition = (48.86, 2.35);
                TestService service = TestService.Start(server: server.BaseUrl);
                // Computed before the round starts, so the sleep below ends 62 seconds after that
                // moment.
                DateTime timedOut = DateTime.Now.AddSeconds(62);
                int updated = 0;
                service.OnCityWeatherUpdated += cityWeather =>
                {
                    // The count reaches the city count on the last city's event, and only that
                    // event sleeps.
                    if (++updated == service.GetCityCount())
                    {
                        // The last download holds the service lock until the timeout has fired.
                        Thread.Sleep(timedOut - DateTime.Now);
                    }
                };

                // The round must still report success although its timeout fires during the last
                // city's handler.
                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());
            }
        }

        [Fact]
        public void ARoundWithoutMyLocationOrWithoutCitiesSucceeds()
        {
            using (WeatherServer server = new WeatherServer())
            {
                TestService service = TestService.Start(server: server.BaseUrl);
                // Deletes my location; a round over plain cities alone must succeed.
                service.DeleteCity(0);
                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());

                // Deletes every remaining index; a round over an empty list must still raise the
                // finished event with success.
                service.DeleteCityList(Enumerable.Range(0, service.GetCityCount()).ToArray());
                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());
            }
        }

        [Fact]
        public void CheckIfNeedToSaveDataWritesThePendingWeather()
        {
            using (WeatherServer server = new WeatherServer())
            using (ReplyServer silent = new ReplyServer(request => null))
            {
                LocationService.LocationService.DevicePosition = (48.86, 2.35);
                TestService service = TestService.Start(server: server.BaseUrl);
                // City-find goes to the silent server, so the round stays open after the other
                // cities finish.
                service.UpdateAPI("", server.BaseUrl + "forecast-data_v3.asp", silent.BaseUrl + "city-find.asp", server.BaseUrl + "weather-data.asp");
                ManualResetEventSlim citiesDone = new ManualResetEventSlim(), finished = new ManualResetEventSlim();
                service.OnAllCityWeatherUpdateFinished += result => finished.Set();
                int updated = 0;
                service.OnCityWeatherUpdated += cityWeather =>
                {
                    // Six is the number of default cities besides my location, as the seven-city
                    // list in the Munich test shows.
                    if (++updated == 6)
                    {
                        citiesDone.Set();
                    }
                };
                // Runs on the pool because the round doesn't finish until the silent server is
                // disposed.
                Task.Run(() => service.OnlineUpdate(true));
                Assert.True(citiesDone.Wait(TimeSpan.FromSeconds(30)));

                // Called while the round is still open; the fresh service below must find Tokyo's
                // downloaded forecasts already saved.
                service.CheckIfNeedToSaveData();

                Assert.NotNull(TestService.Start().GetCityWeather("ASI|JP|JA041|TOKYO").RawForecasts);
                // Disposing the silent server aborts the held request, so the round can end and
                // raise its finished event.
                silent.Dispose();
                Assert.True(finished.Wait(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void TheAccentedCityIsRequestedByItsPlainCode()
        {
            using (WeatherServer server = new WeatherServer())
            {
                LocationService.LocationService.DevicePosition = (48.86, 2.35);
                TestService service = TestService.Start(server: server.BaseUrl);
                // AddCity appends Munich after the seven default cities, so it is index 7; the
                // server knows it as entry 6, by its plain code.
                service.AddCity(service.QueryCity("EUR|DE|GM003|MÜNCHEN"));

                Assert.Equal(AllCityUpdateResult.ACUR_SUCCESS, service.Round());
                AssertServerWeather(WeatherServer.Cities[6], service.GetCityWeather(7).Forecasts);
            }
        }

        /// <summary>
        /// Downloads my location's weather through WeatherDownloader from a server that gives
        /// this reply; null when the download failed.
        /// </summary>
        private static CityWeather Download(string reply)
        {
            // The same reply is given for every request.
            using (ReplyServer server = new ReplyServer(request => reply))
            {
                WeatherDownloader downloader = new WeatherDownloader();
                // Only the weather-data URL is set, as a my-location download needs no other.
                downloader.UpdateAPI("", "", "", server.BaseUrl + "weather-data.asp");
                TaskCompletionSource<CityWeather> done = new TaskCompletionSource<CityWeather>();
                downloader.OnDownloadFinished += (taskId, target, downloaded) => done.SetResult(downloaded);
                // Both events complete the same source, so a failure returns null instead of a
                // timeout.
                downloader.OnDownloadFailed += (taskId, target, error) => done.SetResult(null);
                downloader.DownloadCityWeather(1, new CityWeather(new CityInfo { Type = CityType.MyLocation, CityCode = "BRARIBEX|MY|LOC|CODE" }));
                Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
                return done.Task.Result;
            }
        }

        /// <summary>
        /// A namespaced reply with the given unit, current temperature and days numbered as given,
        /// each with its high and low.
        /// </summary>
        private static string Reply(string unit, int current, int high, int low, params int[] dayNumbers)
        {
            // Every day gets the same high and low and icon; only the day numbers differ.
            string days = string.Concat(dayNumbers.Select(n => "<day number=\"" + n + "\"><daycode>Monday</daycode><daytime><weathericon>3</weathericon>" +
                "<hightemperature>" + high + "</hightemperature><lowtemperature>" + low + "</lowtemperature></daytime></day>"));
            return "<adc_database xmlns=\"" + ADC + "\"><units><temp>" + unit + "</temp></units><forecast>" + days + "</forecast>" +
                "<currentconditions><temperature>" + current + "</temperature><weathericon>3</weathericon><url>details</url></currentconditions></adc_database>";
        }

        [Fact]
        public void RepliesFollowTheUnitRangeAndDayRules()
        {
            // Fahrenheit is converted and rounded to the nearest degree: 27 F gives -3 C, 40 F
            // gives 4 C and 20 F gives -7 C, while the Fahrenheit fields keep the values sent.
            DailyWeatherInfo today = Download(Reply("F", 27, 40, 20, 1, 2, 3, 4, 5, 6)).RawForecasts[0];
            Assert.Equal(new[] { -3, 27, 4, 40, -7, 20 }, new[] { today.CurrentC, today.CurrentF, today.HighC, today.HighF, today.LowC, today.LowF });

            // The current temperature of 30 C is above today's high of 25, so today's high is
            // widened to 30, and 86 F. Day 1 keeps 25 and 10.
            CityWeather widened = Download(Reply("C", 30, 25, 10, 1, 2, 3, 4, 5));
            Assert.Equal(new[] { 30, 86 }, new[] { widened.RawForecasts[0].HighC, widened.RawForecasts[0].HighF });
            Assert.Equal(new[] { 25, 10 }, new[] { widened.RawForecasts[1].HighC, widened.RawForecasts[1].LowC });

            // Days numbered from 0 make the download fail.
            Assert.Null(Download(Reply("C", 20, 25, 10, 0, 1, 2, 3, 4, 5)));
        }

        [Fact]
        public void ForecastsShiftToTodayAndHideAFutureUpdate()
        {
            DailyWeatherInfo[] days = Enumerable.Range(0, 5).Select(i => new DailyWeatherInfo { HighC = i }).ToArray();
            // Dated two days back, the raw list loses its first two days and shows days 2 to 4.
            CityWeather cityWeather = new CityWeather { RawForecasts = days, LastUpdateTime = DateTime.Now.AddDays(-2) };
            Assert.Equal(new[] { days[2], days[3], days[4] }, cityWeather.Forecasts);

            // An update time in the future gives null rather than a shifted list.
            cityWeather.LastUpdateTime = DateTime.Now.AddDays(1);
            Assert.Null(cityWeather.Forecasts);
        }
    }
}
