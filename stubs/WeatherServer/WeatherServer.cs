// Stand-in for the weather servers that WeatherDownloader calls: an HttpListener on 127.0.0.1
// that answers the forecast, my-location weather and city-name requests from its own small table
// of cities. Day names come from today's date, °F from °C and the city of a position is the
// nearest one in the table. Compiled into the example and the tests, never into the library.
namespace Stubs
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    public sealed class WeatherServer : IDisposable
    {
        private static readonly XNamespace Adc = "http://www.accuweather.com";

        /// <summary>
        /// One city of the table: today's condition icon and °C values; each later day is one
        /// degree warmer than the one before.
        /// </summary>
        public sealed record City(string Code, string Name, string CountryCode, string AdminArea, string Location,
            double Latitude, double Longitude, int Condition, int CurrentC, int LowC, int HighC);

        public static readonly City[] Cities =
        {
            new City("ASI|JP|JA041|TOKYO", "Tokyo", "JP", "Tokyo", "loc:TOKYO", 35.690, 139.692, 1, 12, 8, 15),
            new City("ASI|TW|TW018|TAIPEI", "Taipei", "TW", "Taipei City", "loc:TAIPEI", 25.033, 121.565, 13, 22, 19, 24),
            new City("EUR|ES|SP008|BARCELONA", "Barcelona", "ES", "Catalonia", "loc:BARCELONA", 41.385, 2.173, 3, 16, 11, 18),
            new City("EUR|UK|UK124|LONDON", "London", "GB", "England", "loc:LONDON", 51.507, -0.128, 6, 9, 6, 11),
            new City("NAM|US|WA|SEATTLE", "Seattle", "US", "Washington", "loc:SEATTLE", 47.606, -122.332, 13, 7, -3, 9),
            new City("EUR|FR|FR012|PARIS", "Paris", "FR", "Ile-de-France", "loc:PARIS", 48.857, 2.352, 4, 10, 5, 12),
            new City("EUR|DE|GM003|MuNCHEN", "Munich", "DE", "Bavaria", "loc:MUNICH", 48.137, 11.575, 23, -1, -4, 2),
            new City("EUR|IT|IT012|ROME", "Rome", "IT", "Lazio", "loc:ROME", 41.903, 12.496, 1, 17, 10, 19),
            new City("EUR|ES|SP012|MADRID", "Madrid", "ES", "Madrid", "loc:MADRID", 40.417, -3.704, 2, 14, 6, 17),
            new City("EUR|IT|IT015|PALERMO", "Palermo", "IT", "Sicily", "loc:PALERMO", 38.116, 13.361, 5, 19, 14, 21),
        };

        private readonly HttpListener m_Listener = new HttpListener();

        /// <summary>
        /// Starts listening on a free port of 127.0.0.1.
        /// </summary>
        public WeatherServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            m_Listener.Prefixes.Add(BaseUrl);
            m_Listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// The address the server answers on, ending in a slash.
        /// </summary>
        public string BaseUrl { get; }

        public void Dispose()
        {
            m_Listener.Close();
        }

        /// <summary>
        /// A port of 127.0.0.1 that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static int ToFahrenheit(int celsius)
        {
            return (int)Math.Round(celsius * 9.0 / 5.0 + 32.0);
        }

        /// <summary>
        /// The table's city nearest to a position.
        /// </summary>
        public static City Nearest(double latitude, double longitude)
        {
            return Cities.OrderBy(c => Math.Pow(c.Latitude - latitude, 2) + Math.Pow(c.Longitude - longitude, 2)).First();
        }

        private async Task Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await m_Listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    XDocument reply = Answer(context.Request);
                    context.Response.StatusCode = reply == null ? 404 : 200;
                    byte[] body = Encoding.UTF8.GetBytes(reply == null ? "" : reply.ToString());
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }

        private XDocument Answer(HttpListenerRequest request)
        {
            string page = request.Url.Segments.Last();
            if (page == "forecast-data_v3.asp")
            {
                City city = Cities.FirstOrDefault(c => c.Code == request.QueryString["locCode"]);
                return city == null ? null : Forecast(city);
            }
            double latitude, longitude;
            if (!double.TryParse(request.QueryString["latitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) ||
                !double.TryParse(request.QueryString["longitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
            {
                return null;
            }
            City nearest = Nearest(latitude, longitude);
            if (page == "weather-data.asp")
            {
                return LocationWeather(nearest);
            }
            if (page == "city-find.asp")
            {
                return new XDocument(new XElement(Adc + "adc_database",
                    new XElement(Adc + "citylist",
                        new XElement(Adc + "location",
                            new XAttribute("city", nearest.Name),
                            new XAttribute("adminArea", nearest.AdminArea),
                            new XAttribute("countryCode", nearest.CountryCode),
                            new XAttribute("location", nearest.Location)))));
            }
            return null;
        }

        /// <summary>
        /// The plain reply: five days with both units, and the current weather.
        /// </summary>
        private static XDocument Forecast(City city)
        {
            return new XDocument(new XElement("weather",
                new XElement("forecast", Enumerable.Range(0, 5).Select(i => new XElement("day",
                    new XAttribute("number", i + 1),
                    new XElement("name", DateTime.Today.AddDays(i).DayOfWeek.ToString().Substring(0, 3)),
                    new XElement("condition", new XAttribute("icon", city.Condition)),
                    new XElement("high", new XAttribute("c", city.HighC + i), new XAttribute("f", ToFahrenheit(city.HighC + i))),
                    new XElement("low", new XAttribute("c", city.LowC + i), new XAttribute("f", ToFahrenheit(city.LowC + i)))))),
                new XElement("current",
                    new XElement("temp", new XAttribute("c", city.CurrentC), new XAttribute("f", ToFahrenheit(city.CurrentC))),
                    new XElement("condition", new XAttribute("icon", city.Condition)))));
        }

        /// <summary>
        /// The namespaced reply for a position, in °F for a city in the US and in °C elsewhere.
        /// </summary>
        private XDocument LocationWeather(City city)
        {
            bool fahrenheit = city.CountryCode == "US";
            Func<int, int> unit = c => fahrenheit ? ToFahrenheit(c) : c;
            return new XDocument(new XElement(Adc + "adc_database",
                new XElement(Adc + "units", new XElement(Adc + "temp", fahrenheit ? "F" : "C")),
                new XElement(Adc + "currentconditions",
                    new XElement(Adc + "url", BaseUrl + "details?location=" + Uri.EscapeDataString(city.Location)),
                    new XElement(Adc + "temperature", unit(city.CurrentC)),
                    new XElement(Adc + "weathericon", city.Condition)),
                new XElement(Adc + "forecast", Enumerable.Range(0, 5).Select(i => new XElement(Adc + "day",
                    new XAttribute("number", i + 1),
                    new XElement(Adc + "daycode", DateTime.Today.AddDays(i).DayOfWeek.ToString()),
                    new XElement(Adc + "daytime",
                        new XElement(Adc + "weathericon", city.Condition),
                        new XElement(Adc + "hightemperature", unit(city.HighC + i)),
                        new XElement(Adc + "lowtemperature", unit(city.LowC + i))))))));
        }
    }
}
