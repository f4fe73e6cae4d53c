/*
 * Drives the service end to end against a local WeatherServer. It fixes the device position,
 * points the four request URLs at the server and adds the first city that matches the keyword. It
 * then starts an online update of all cities and waits on an event that the round-finished handler
 * sets, and only then prints each city's forecast.
 */
namespace BRARIBEX.WeatherService.Example
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Uses the library as the weather app would, against the weather server stand-in: finds the
    /// city named on the command line, adds it, updates every city and prints their weather.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            using (Stubs.WeatherServer server = new Stubs.WeatherServer())
            {
                // The server's nearest table city to this position is Seattle (47.606, -122.332),
                // a US city, so its weather-data.asp reply for this position comes in °F.
                LocationService.LocationService.DevicePosition = (47.61, -122.33);
                IWeatherService service = WeatherService.GetInstance();
                service.Init(null);
                service.UpdateAPI(server.BaseUrl + "lat-lon-search.asp", server.BaseUrl + "forecast-data_v3.asp",
                    server.BaseUrl + "city-find.asp", server.BaseUrl + "weather-data.asp");

                service.PrepareSearch();
                string keyword = args.Length > 0 ? args[0] : "rome";
                IEnumerable<CityInfo> found = service.SearchCity(keyword);
                if (found == null || !found.Any())
                {
                    Console.WriteLine("No city matches \"{0}\".", keyword);
                }
                else
                {
                    service.AddCity(found.First());
                }

                AllCityUpdateResult result = AllCityUpdateResult.ACUR_ERROR;
                ManualResetEventSlim finished = new ManualResetEventSlim();
                // Subscribed before OnlineUpdate because the event can arrive from a worker
                // thread. Wait has no timeout, so Main blocks until this handler runs, and result
                // then always holds the round's real outcome.
                service.OnAllCityWeatherUpdateFinished += r =>
                {
                    result = r;
                    finished.Set();
                };
                service.OnlineUpdate(true);
                finished.Wait();

                Console.WriteLine("Update: {0}", result);
                foreach (CityWeather cityWeather in service.GetCityWeatherList())
                {
                    Console.WriteLine(cityWeather.City.CityNameLong);
                    // The null check guards a city that has no downloaded forecasts; the empty
                    // array then prints only the city's name.
                    foreach (DailyWeatherInfo day in cityWeather.Forecasts ?? new DailyWeatherInfo[0])
                    {
                        Console.WriteLine("  {0,-9} {1,-31} {2,4} to {3,3} °C, now {4,3} °C",
                            (DayOfWeek)day.DayOfWeek, day.Condition, day.LowC, day.HighC, day.CurrentC);
                    }
                }
            }
            return 0;
        }
    }
}
