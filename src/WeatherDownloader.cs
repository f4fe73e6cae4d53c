/*
 * Builds weather and city-name request URLs for a city, hands them to an HttpDownloader, and turns
 * the XML replies into CityWeather objects that are reported through OnDownloadFinished or
 * OnDownloadFailed. The CityWeather given to a Download method travels as the downloader's user
 * data and comes back in OnDownloaderFinished or OnDownloaderFailed. There its City.Type picks the
 * parser, and it is handed to the events as the target, while parsed values go into a fresh
 * CityWeather. Parsing fills a five-entry RawForecasts array: the forecast parser runs first and
 * creates the entries, then the current-weather parser marks entry 0 as today and derives current
 * temperatures for the later days, and CorrectTemperatureConflict widens each day's low and high
 * to include its current value. The _Fake methods skip the network and raise OnDownloadFinished
 * from a new thread after one second, using data taken from the request.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using System.Diagnostics;
using System.Device.Location;
using System.Windows;
using System.Globalization;
using BRARIBEX.HttpDownloader;

namespace BRARIBEX.WeatherService
{
    /// <summary>
    /// One instance owns one HttpDownloader and subscribes to it once in the constructor, so every
    /// request made through this object, real or city-name, reports back through the same two
    /// private callbacks.
    /// </summary>
    internal class WeatherDownloader
    {
        /// <summary>
        /// Holds per-request read state: a fixed-size byte buffer, a StringBuilder that starts
        /// empty for accumulating text, and a response stream that starts as null until one is
        /// assigned.
        /// </summary>
        protected internal class RequestState 
        {
            /// <summary>
            /// Size in bytes of BufferRead, allocated once per RequestState.
            /// </summary>
            const int BUFFER_SIZE = 1024;
            public StringBuilder requestData;
            public byte[] BufferRead;
            public Stream streamResponse;

            public RequestState() 
            {
                BufferRead = new byte[BUFFER_SIZE];
                requestData = new StringBuilder("");
                streamResponse = null;
            }
        }

        /// <summary>
        /// Failure reasons passed to OnDownloadFailed; only WDE_INVALID_PARAM_ERROR has an explicit
        /// value (0), so the others follow as 1, 2 and 3 in declaration order.
        /// </summary>
        public enum WeatherDownloaderError
        {
	        WDE_INVALID_PARAM_ERROR=0,
	        WDE_CONNECTION_ERROR,
	        WDE_INVALID_XML_ERROR,
	        WDE_UNKNOWN_ERROR,
        };

        /// <summary>
        /// Length of RawForecasts: index 0 is today and indexes 1 to 4 are the following days,
        /// matching forecast day numbers 1 to 5 in the XML.
        /// </summary>
        private const int NUM_OF_FORECASTS = 5;

        /// <summary>
        /// The target is the CityWeather the request was made with, and the downloaded object is a
        /// new CityWeather holding only what the reply supplied, so the handler decides how to
        /// merge the two.
        /// </summary>
        public delegate void Delegate_DownloadFinished(UInt32 taskId, CityWeather cityWeatherTarget, CityWeather cityWeatherDownloaded);
        public event Delegate_DownloadFinished OnDownloadFinished;
        /// <summary>
        /// The target is null when the request itself was rejected or the user data could not be
        /// read back as a CityWeather, so handlers must not assume it is set.
        /// </summary>
        public delegate void Delegate_DownloadFailed(UInt32 taskId, CityWeather cityWeatherTarget, WeatherDownloaderError error);
        public event Delegate_DownloadFailed OnDownloadFailed;

        // http
        private HttpDownloader.HttpDownloader m_HttpDownloader = new HttpDownloader.HttpDownloader();

        // api url
        private string m_URLGetWeatherByGeoLocation = "http://weather-geo.example/widget/app/lat-lon-search.asp";
        /// <summary>
        /// Base address for forecasts of ordinary cities; DownloadCityWeather appends the location
        /// code and fixed query parameters to it.
        /// </summary>
        private string m_URLGetWeatherByCityCode = "http://weather-forecast.example/widget/app/forecast-data_v3.asp";
        /// <summary>
        /// Base address for looking up a city name from coordinates, used by DownloadCityName.
        /// </summary>
        private string m_URLFindCityName = "http://weather-city.example/widget/app2/city-find.asp";
        /// <summary>
        /// Base address for weather by coordinates, used for MyLocation cities in
        /// DownloadCityWeather.
        /// </summary>
        private string m_URLGetWTBByGeoLocation = "http://weather-city.example/widget/app2/weather-data.asp";

        /// <summary>
        /// Wiring happens here rather than per request, so a WeatherDownloader must be constructed
        /// before any Download call can be reported.
        /// </summary>
        public WeatherDownloader()
        {
            m_HttpDownloader.OnDownloadFinished += new HttpDownloader.HttpDownloader.Delegate_DownloadFinished(OnDownloaderFinished);
            m_HttpDownloader.OnDownloadFailed += new HttpDownloader.HttpDownloader.Delegate_DownloadFailed(OnDownloaderFailed);
        }

        /// <summary>
        /// Starts an asynchronous weather download; the result never comes back as a return value,
        /// only through OnDownloadFinished or OnDownloadFailed once the HttpDownloader calls back.
        /// </summary>
        public void DownloadCityWeather(UInt32 taskId, CityWeather cityWeather)
        {
            // Rejected input is reported synchronously on the caller's thread, before this method
            // returns. CityCode must be non-empty even for MyLocation cities, although their URL
            // uses coordinates instead.
            if (null == cityWeather || null == cityWeather.City || String.IsNullOrEmpty(cityWeather.City.CityCode))
            {
                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, null, WeatherDownloaderError.WDE_INVALID_PARAM_ERROR);
                }
                return;
            }

            string weatherURL;
            // MyLocation cities are queried by position; every other type is queried by location
            // code.
            if (CityType.MyLocation == cityWeather.City.Type)
            {
                // Coordinates are rounded to three decimals and formatted with the en-US culture,
                // so the decimal separator is always a dot regardless of the user's locale; for
                // example 121.56789 becomes "121.568".
                weatherURL = string.Format("{0}?latitude={1}&longitude={2}",
                                                m_URLGetWTBByGeoLocation,
                                                Math.Round(cityWeather.City.Latitude, 3).ToString("0.000", new CultureInfo("en-US")),
                                                Math.Round(cityWeather.City.Longitude, 3).ToString("0.000", new CultureInfo("en-US")));
            }
            else
            {
                // The query uses CityCodeForQuery, not the CityCode that was checked above.
                weatherURL = string.Format("{0}?locCode={1}&ac=ACCESS_CODE_PLACEHOLDER&version=1&device=innovation", 
                                                m_URLGetWeatherByCityCode, 
                                                cityWeather.City.CityCodeForQuery);
            }
            LogUtil.Info("[WeatherDownloader]Download url is: {0}", weatherURL);
            // The CityWeather is passed as the user data so that OnDownloaderFinished and
            // OnDownloaderFailed can recover the target it belongs to.
            m_HttpDownloader.Download(taskId, weatherURL, cityWeather, null, null);
        }

        /// <summary>
        /// Same flow as DownloadCityWeather, but the URL is always built from coordinates plus a
        /// language id, whatever the city type. The reply arrives in OnDownloaderFinished, where it
        /// is parsed according to the target's City.Type.
        /// </summary>
        public void DownloadCityName(UInt32 taskId, CityWeather cityWeather, UInt32 langId)
        {
            if (null == cityWeather || null == cityWeather.City || String.IsNullOrEmpty(cityWeather.City.CityCode))
            {
                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, null, WeatherDownloaderError.WDE_INVALID_PARAM_ERROR);
                }
                return;
            }

            // Latitude and longitude use the same three-decimal en-US formatting as the MyLocation
            // weather URL; langId is written as a plain unsigned integer.
            string cityURL = string.Format("{0}?latitude={1}&longitude={2}&langid={3}",
                                            m_URLFindCityName,
                                            Math.Round(cityWeather.City.Latitude, 3).ToString("0.000", new CultureInfo("en-US")),
                                            Math.Round(cityWeather.City.Longitude, 3).ToString("0.000", new CultureInfo("en-US")),
                                            langId);
            LogUtil.Info("[WeatherDownloader]Download url is: {0}", cityURL);
            m_HttpDownloader.Download(taskId, cityURL, cityWeather, null, null);
        }

        /// <summary>
        /// Bundles the two values the fake threads need, because the thread start delegate accepts
        /// a single object argument.
        /// </summary>
        private class FakeDownloadParam
        {
            public FakeDownloadParam(UInt32 taskId, CityWeather cityWeather)
            {
                this.taskId = taskId;
                this.cityWeather = cityWeather;
            }
            public UInt32       taskId;
            public CityWeather  cityWeather;
        }

        /// <summary>
        /// Mimics DownloadCityWeather without network access: after the same input check it returns
        /// at once, and OnDownloadFinished is raised later from a separate thread.
        /// </summary>
        public void DownloadCityWeather_Fake(UInt32 taskId, CityWeather cityWeather)
        {
            if (null == cityWeather || null == cityWeather.City || String.IsNullOrEmpty(cityWeather.City.CityCode))
            {
                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, null, WeatherDownloaderError.WDE_INVALID_PARAM_ERROR);
                }
                return;
            }

            LogUtil.Info("[WeatherDownloader]Fake download weather");

            // The thread body runs off the caller's thread, so OnDownloadFinished handlers for
            // fake downloads run on this new thread.
            Thread t = new Thread(delegate(object obj)
            {
                FakeDownloadParam fakeParam = (FakeDownloadParam)obj;

                // make fake data
                CityWeather cityWeatherFake = new CityWeather();
				// The "downloaded" result reuses the request's own forecasts, real update time and
				// detail URL, while LastUpdateTime is set to the moment of the fake download.
				cityWeatherFake.RawForecasts = fakeParam.cityWeather.RawForecasts;
                cityWeatherFake.RealLastUpdateTime = fakeParam.cityWeather.RealLastUpdateTime;
                cityWeatherFake.LastUpdateTime = DateTime.Now;
                cityWeatherFake.MoreDetailOnlineURL = fakeParam.cityWeather.MoreDetailOnlineURL;

                // fake that we are using the Internet which lasts 1 second
                Thread.Sleep(1000);

                if (OnDownloadFinished != null)
                {
                    OnDownloadFinished(fakeParam.taskId, fakeParam.cityWeather, cityWeatherFake);
                }
            });
            // The parameter object carries the original taskId and CityWeather into the thread, so
            // the event reports the same task id the caller passed in.
            t.Start(new FakeDownloadParam(taskId, cityWeather));
        }

        /// <summary>
        /// Mimics DownloadCityName: after one second, it reports a new CityWeather whose CityInfo
        /// holds only the request's own city name and location code.
        /// </summary>
        public void DownloadCityName_Fake(UInt32 taskId, CityWeather cityWeather)
        {
            if (null == cityWeather || null == cityWeather.City || String.IsNullOrEmpty(cityWeather.City.CityCode))
            {
                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, null, WeatherDownloaderError.WDE_INVALID_PARAM_ERROR);
                }
                return;
            }

            LogUtil.Info("[WeatherDownloader]Fake download city name");

            Thread t = new Thread(delegate(object obj)
            {
                FakeDownloadParam fakeParam = (FakeDownloadParam)obj;

                // make fake data
                CityWeather cityWeatherFake = new CityWeather();
                // City must be created here because a new CityWeather is built with no CityInfo
                // set in this code, and the two fields below are written through it.
                cityWeatherFake.City = new CityInfo();
                cityWeatherFake.City.CityName = fakeParam.cityWeather.City.CityName;
                cityWeatherFake.City.LocationCode = fakeParam.cityWeather.City.LocationCode;

                // fake that we are using the Internet which lasts 1 seconds
                System.Threading.Thread.Sleep(1000);

                if (OnDownloadFinished != null)
                {
                    OnDownloadFinished(fakeParam.taskId, fakeParam.cityWeather, cityWeatherFake);
                }
            });
            t.Start(new FakeDownloadParam(taskId, cityWeather));
        }

        /// <summary>
        /// Replaces all four base addresses at once with no checking of the values; only URLs built
        /// after this call use the new addresses.
        /// </summary>
        public void UpdateAPI(string getWeatherByGeoLocation, string getWeatherByCityCode, string findCityName, string getWTBByGeoLocation)
        {
            m_URLGetWeatherByGeoLocation = getWeatherByGeoLocation;
            m_URLGetWeatherByCityCode = getWeatherByCityCode;
            m_URLFindCityName = findCityName;
            m_URLGetWTBByGeoLocation = getWTBByGeoLocation;
        }

        /// <summary>
        /// Called back by the HttpDownloader when a response stream is available; it loads the XML,
        /// picks a parser and raises exactly one of the two events.
        /// </summary>
        private void OnDownloaderFinished(UInt32 taskId, object userData, Stream stream)
        {
            // The user data is whatever was passed to Download; anything that is not a CityWeather
            // is reported as a parameter error with a null target.
            CityWeather cityWeatherTarget = userData as CityWeather;
            if (null == cityWeatherTarget)
            {
                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, null, WeatherDownloaderError.WDE_INVALID_PARAM_ERROR);
                }
                return;
            }

            XDocument doc = null;
            // The XmlException handler must come before the general Exception handler, because C#
            // rejects a catch that an earlier, broader catch already covers. Both paths report
            // WDE_INVALID_XML_ERROR and stop, so parsing only runs on a loaded document.
            try
            {
                doc = XDocument.Load(new StreamReader(stream));
            }
            catch (XmlException xe)
            {
                LogUtil.Error("[WeatherDownloader]XmlException in OnDownloaderFinished: {0}, line: ({1}, {2}), stack trace: {3}", xe.Message, xe.LineNumber, xe.LinePosition, xe.StackTrace);
                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, cityWeatherTarget, WeatherDownloaderError.WDE_INVALID_XML_ERROR);
                }
                return;
            }
            catch (Exception e)
            {
                LogUtil.Error("[WeatherDownloader]Exception in OnDownloaderFinished: {0}, stack trace: {1}", e.Message, e.StackTrace);
                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, cityWeatherTarget, WeatherDownloaderError.WDE_INVALID_XML_ERROR);
                }
                return;
            }

            bool res = false;
            CityWeather cityWeatherDownloaded = new CityWeather();
            // The parser is chosen from the target's City.Type, not from the reply. For a
            // MyLocation target, ParseXML_MyLocation2 also tells city-name replies from weather
            // replies; every other type expects the forecast format.
            if (cityWeatherTarget.City.Type == CityType.MyLocation)
            {
                res = ParseXML_MyLocation2(cityWeatherDownloaded, doc);
            }
            else
            {
                res = ParseXML_NormalCity(cityWeatherDownloaded, doc);
            }

            // A false result covers every parse problem, including exceptions caught inside the
            // parsers, and leads to WDE_INVALID_XML_ERROR with the whole document logged.
            if (res)
            {
                if (OnDownloadFinished != null)
                {
                    OnDownloadFinished(taskId, cityWeatherTarget, cityWeatherDownloaded);
                }
            }
            else
            {
                LogUtil.Error("[WeatherDownloader]parse xml failed!");
                LogUtil.Error("   xml : [{0}]", doc != null ? doc.ToString() : "null");

                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, cityWeatherTarget, WeatherDownloaderError.WDE_INVALID_XML_ERROR);
                }
            }
        }

        /// <summary>
        /// Translates HttpDownloader failures into this class's error codes; an unreadable user
        /// data object is reported as a parameter error with a null target, as in
        /// OnDownloaderFinished.
        /// </summary>
        private void OnDownloaderFailed(UInt32 taskId, object userData, HttpDownloaderError error)
        {
            CityWeather cityWeatherTarget = userData as CityWeather;
            if (null == cityWeatherTarget)
            {
                if (OnDownloadFailed != null)
                {
                    OnDownloadFailed(taskId, null, WeatherDownloaderError.WDE_INVALID_PARAM_ERROR);
                }
                return;
            }

            // pass the error to the event
            if (OnDownloadFailed != null)
            {
                WeatherDownloaderError wde = WeatherDownloaderError.WDE_UNKNOWN_ERROR;

                // Only HDE_CONNECTION_ERROR has its own mapping; every other HttpDownloaderError
                // value is reported as WDE_UNKNOWN_ERROR.
                if (HttpDownloaderError.HDE_CONNECTION_ERROR == error)
                {
                    wde = WeatherDownloaderError.WDE_CONNECTION_ERROR;
                }

                OnDownloadFailed(taskId, cityWeatherTarget, wde);
            }
        }

        /// <summary>
        /// Maps three-letter English day abbreviations to 1 (Mon) through 6 (Sat), ignoring case.
        /// Sunday, null and any unrecognized text all give 0.
        /// </summary>
        private int ConvertDayOfWeek(string dayOfWeek)
        {
            if (0 == string.Compare(dayOfWeek, "Mon", StringComparison.CurrentCultureIgnoreCase))
            {
                return 1;
            }
            else if (0 == string.Compare(dayOfWeek, "Tue", StringComparison.CurrentCultureIgnoreCase))
            {
                return 2;
            }
            else if (0 == string.Compare(dayOfWeek, "Wed", StringComparison.CurrentCultureIgnoreCase))
            {
                return 3;
            }
            else if (0 == string.Compare(dayOfWeek, "Thu", StringComparison.CurrentCultureIgnoreCase))
            {
                return 4;
            }
            else if (0 == string.Compare(dayOfWeek, "Fri", StringComparison.CurrentCultureIgnoreCase))
            {
                return 5;
            }
            else if (0 == string.Compare(dayOfWeek, "Sat", StringComparison.CurrentCultureIgnoreCase))
            {
                return 6;
            }
            return 0;
        }

        /// <summary>
        /// Same numbering as ConvertDayOfWeek but for full English day names such as "Thursday"
        /// giving 4, used for the daycode element of the namespaced reply.
        /// </summary>
        private int ConvertDayOfWeek2(string dayOfWeek)
        {
            if (0 == string.Compare(dayOfWeek, "Monday", StringComparison.CurrentCultureIgnoreCase))
            {
                return 1;
            }
            else if (0 == string.Compare(dayOfWeek, "Tuesday", StringComparison.CurrentCultureIgnoreCase))
            {
                return 2;
            }
            else if (0 == string.Compare(dayOfWeek, "Wednesday", StringComparison.CurrentCultureIgnoreCase))
            {
                return 3;
            }
            else if (0 == string.Compare(dayOfWeek, "Thursday", StringComparison.CurrentCultureIgnoreCase))
            {
                return 4;
            }
            else if (0 == string.Compare(dayOfWeek, "Friday", StringComparison.CurrentCultureIgnoreCase))
            {
                return 5;
            }
            else if (0 == string.Compare(dayOfWeek, "Saturday", StringComparison.CurrentCultureIgnoreCase))
            {
                return 6;
            }
            return 0;
        }

        /// <summary>
        /// Rounds to the nearest whole degree; for example 75 F gives (75 - 32) * 5 / 9 = 23.89,
        /// which rounds to 24 C.
        /// </summary>
        private int FahrenheitToCelsius(int f)
        {
            return (int)Math.Round((f - 32.0) * 5.0 / 9.0);
        }
        /// <summary>
        /// Inverse of FahrenheitToCelsius with the same rounding; for example 24 C gives 24 * 9 / 5
        /// + 32 = 75.2, which rounds to 75 F.
        /// </summary>
        private int CelsiusToFahrenheit(int c)
        {
            return (int)Math.Round(c * 9.0 / 5.0 + 32.0);
        }

        /// <summary>
        /// Chooses the format from the document root. An unnamespaced weather root is read as a
        /// forecast reply, and a namespaced adc_database root is read as a city-name reply. Any
        /// other root leaves the result false, and any exception thrown while reading is logged and
        /// also gives false.
        /// </summary>
        private bool ParseXML_MyLocation(CityWeather cityWeather, XDocument doc)
        {
            bool res = false;

            try
            {
                // XDocument.Element only matches the root element, so at most one of these two
                // lookups finds something.
                var database = doc.Element("{http://www.accuweather.com}adc_database");
                var weather = doc.Element("weather");                

                if (null != weather)
                {
                    // This is a forecast response
                    if (null == cityWeather.RawForecasts)
                    {
                        cityWeather.RawForecasts = new DailyWeatherInfo[NUM_OF_FORECASTS];
                    }
                    if (ParseForecast(cityWeather, weather.Element("forecast")) && ParseCurrentWeather(cityWeather, weather.Element("current")))
                    {
                        cityWeather.RealLastUpdateTime = cityWeather.LastUpdateTime = DateTime.Now;
                        CorrectTemperatureConflict(cityWeather);
                        res = true;
                    }
                }
                else if (null != database)
                {
                    // This is a city name response
                    if (null == cityWeather.City)
                    {
                        cityWeather.City = new CityInfo();
                    }
                    res = ParseCityName(cityWeather, database.Element("{http://www.accuweather.com}citylist"));
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("[WeatherDownloader]ParseXML_MyLocation() exception raised: {0}, stack trace: {1}", e, e.StackTrace);
            }
            return res;
        }

        /// <summary>
        /// Handles the namespaced adc_database reply in two forms: a citylist child means a
        /// city-name reply, otherwise a units element with a temp child is needed to read a weather
        /// reply. Missing pieces give false, and exceptions such as non-numeric values are logged
        /// and also give false.
        /// </summary>
        private bool ParseXML_MyLocation2(CityWeather cityWeather, XDocument doc)
        {
            bool res = false;
            
            try
            {
                var database = doc.Element("{http://www.accuweather.com}adc_database");
                
                // Unlike ParseXML_MyLocation, the weather data here is read from inside
                // adc_database rather than from a separate weather root.
                if (null != database)
                {
                    var citylist = database.Element("{http://www.accuweather.com}citylist");
                    if (null != citylist)
                    {
                        // This is a city name response
                        if (null == cityWeather.City)
                        {
                            cityWeather.City = new CityInfo();
                        }
                        res = ParseCityName(cityWeather, citylist);
                    }
                    else
                    {
                        var units = database.Element("{http://www.accuweather.com}units");
                        if (null != units)
                        {
                            var temp = units.Element("{http://www.accuweather.com}temp");
                            if (null != temp)
                            {
                                // The reply carries temperatures in one scale only; this flag
                                // decides which scale is read and which is computed, matched
                                // without regard to case, so "C" or "c" mean Celsius and anything
                                // else means Fahrenheit.
                                bool tempIsCelsius = temp.Value.ToLower() == "c";

                                if (null == cityWeather.RawForecasts)
                                {
                                    cityWeather.RawForecasts = new DailyWeatherInfo[NUM_OF_FORECASTS];
                                }
                                // Order matters: ParseForecast2 creates the RawForecasts entries
                                // that ParseCurrentWeather2 then writes to and reads, and && skips
                                // the current-weather parse when the forecast fails.
                                if (ParseForecast2(tempIsCelsius, cityWeather, database.Element("{http://www.accuweather.com}forecast")) && 
                                    ParseCurrentWeather2(tempIsCelsius, cityWeather, database.Element("{http://www.accuweather.com}currentconditions")))
                                {
                                    cityWeather.RealLastUpdateTime = cityWeather.LastUpdateTime = DateTime.Now;
                                    CorrectTemperatureConflict(cityWeather);
                                    res = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("[WeatherDownloader]ParseXML_MyLocation() exception raised: {0}, stack trace: {1}", e, e.StackTrace);
            }
            return res;
        }

        /// <summary>
        /// Accepts only a document whose root is the unnamespaced weather element. It needs both a
        /// forecast and a current section, then stamps the update times and fixes temperature
        /// ranges, and any exception is logged and gives false.
        /// </summary>
        private bool ParseXML_NormalCity(CityWeather cityWeather, XDocument doc)
        {
            bool res = false;

            try
            {
                var weather = doc.Element("weather");

                if (null != weather)
                {
                    // This is a forecast response
                    if (null == cityWeather.RawForecasts)
                    {
                        cityWeather.RawForecasts = new DailyWeatherInfo[NUM_OF_FORECASTS];
                    }
                    if (ParseForecast(cityWeather, weather.Element("forecast")) && ParseCurrentWeather(cityWeather, weather.Element("current")))
                    {
                        cityWeather.RealLastUpdateTime = cityWeather.LastUpdateTime = DateTime.Now;
                        CorrectTemperatureConflict(cityWeather);
                        res = true;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("[WeatherDownloader]ParseXML_NormalCity() exception raised: {0}, stack trace: {1}", e, e.StackTrace);
            }
            return res;
        }

        /// <summary>
        /// Fills RawForecasts from day elements whose number attribute is 1 to 5. Each day needs a
        /// name, a condition icon, and high and low values in both c and f attributes, and the
        /// first missing piece or out-of-range number ends the parse with false.
        /// </summary>
        private bool ParseForecast(CityWeather cityWeather, XElement elemForecast)
        {
            if (null == elemForecast)
            {
                return false;
            }

            var days = elemForecast.Elements("day");
            if (null == days)
            {
                return false;
            }

            XElement xelem = null;
            XAttribute xattr = null;
            foreach (var day in days)
            {
                xattr = day.Attribute("number");
                if (null == xattr)
                {
                    return false;
                }
                // Day numbers start at 1, so number 1 lands in index 0 (today); a non-numeric
                // value throws, and the caller's catch turns that into false.
                int index = Convert.ToInt32(xattr.Value) - 1;
                if (index < 0 || index >= NUM_OF_FORECASTS)
                {
                    return false;
                }
                // Existing entries are reused, so a day that appears twice keeps the values of its
                // last occurrence.
                if (null == cityWeather.RawForecasts[index])
                {
                    cityWeather.RawForecasts[index] = new DailyWeatherInfo();
                }

                // Every forecast day starts as not-today; ParseCurrentWeather later sets the flag
                // on index 0.
                cityWeather.RawForecasts[index].IsToday = false;

                xelem = day.Element("name");
                if(null == xelem)
                {
                    return false;
                }
                cityWeather.RawForecasts[index].DayOfWeek = ConvertDayOfWeek(xelem.Value);

                xelem = day.Element("condition");
                if (null == xelem)
                {
                    return false;
                }
                xattr = xelem.Attribute("icon");
                if (null == xattr)
                {
                    return false;
                }
                // The icon number is cast straight to WeatherCondition without checking that the
                // value is a named member.
                cityWeather.RawForecasts[index].Condition = (WeatherCondition)Convert.ToInt32(xattr.Value);

                xelem = day.Element("high");
                if (null == xelem)
                {
                    return false;
                }
                xattr = xelem.Attribute("c");
                if (null == xattr)
                {
                    return false;
                }
                cityWeather.RawForecasts[index].HighC = Convert.ToInt32(xattr.Value);
                xattr = xelem.Attribute("f");
                if (null == xattr)
                {
                    return false;
                }
                cityWeather.RawForecasts[index].HighF = Convert.ToInt32(xattr.Value);

                xelem = day.Element("low");
                if (null == xelem)
                {
                    return false;
                }
                xattr = xelem.Attribute("c");
                if (null == xattr)
                {
                    return false;
                }
                cityWeather.RawForecasts[index].LowC = Convert.ToInt32(xattr.Value);
                xattr = xelem.Attribute("f");
                if (null == xattr)
                {
                    return false;
                }
                cityWeather.RawForecasts[index].LowF = Convert.ToInt32(xattr.Value);
            }
            // Day 1 must have been present, because the current-weather parsers that run next
            // write into index 0.
            if (null == cityWeather.RawForecasts[0])
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Namespaced counterpart of ParseForecast. Each day gives a daycode and, under daytime, a
        /// weather icon and one high and one low temperature in the scale chosen by tempIsCelsius;
        /// the other scale is computed by conversion.
        /// </summary>
        private bool ParseForecast2(bool tempIsCelsius, CityWeather cityWeather, XElement elemForecast)
        {
            if (null == elemForecast)
            {
                return false;
            }

            var days = elemForecast.Elements("{http://www.accuweather.com}day");
            if (null == days)
            {
                return false;
            }

            XElement xelem = null;
            XElement xweather = null;
            XAttribute xattr = null;
            foreach (var day in days)
            {
                xattr = day.Attribute("number");
                if (null == xattr)
                {
                    return false;
                }
                // A number below 1 fails the parse, while a number above 5 only ends the loop, so
                // days beyond the array's length are ignored and the days already read are kept.
                int index = Convert.ToInt32(xattr.Value) - 1;
                if (index < 0)
                {
                    return false;
                }
                else if (index >= NUM_OF_FORECASTS)
                {
                    // maybe need to return true here to make sure the other data we downloaded earlier scan be shown in the UI,
                    // because we returned false, the card in the galley of flip will be dismissed.
                    // so let's return true here
                    break;
                }
                if (null == cityWeather.RawForecasts[index])
                {
                    cityWeather.RawForecasts[index] = new DailyWeatherInfo();
                }

                cityWeather.RawForecasts[index].IsToday = false;

                xelem = day.Element("{http://www.accuweather.com}daycode");
                if (null == xelem)
                {
                    return false;
                }
                cityWeather.RawForecasts[index].DayOfWeek = ConvertDayOfWeek2(xelem.Value);

                xelem = day.Element("{http://www.accuweather.com}daytime");
                if (null == xelem)
                {
                    return false;
                }
                xweather = xelem.Element("{http://www.accuweather.com}weathericon");
                if (null == xweather)
                {
                    return false;
                }
                cityWeather.RawForecasts[index].Condition = (WeatherCondition)Convert.ToInt32(xweather.Value);

                // Whichever scale the reply uses, both the Celsius and Fahrenheit fields end up
                // set; for example a Celsius high of 24 also stores a Fahrenheit high of 75.
                if (tempIsCelsius)
                {
                    xweather = xelem.Element("{http://www.accuweather.com}hightemperature");
                    if (null == xweather)
                    {
                        return false;
                    }
                    cityWeather.RawForecasts[index].HighC = Convert.ToInt32(xweather.Value);

                    xweather = xelem.Element("{http://www.accuweather.com}lowtemperature");
                    if (null == xweather)
                    {
                        return false;
                    }
                    cityWeather.RawForecasts[index].LowC = Convert.ToInt32(xweather.Value);

                    // Conversions read the values just stored above, so these lines must stay
                    // after the two reads they depend on.
                    cityWeather.RawForecasts[index].HighF = CelsiusToFahrenheit(cityWeather.RawForecasts[index].HighC);
                    cityWeather.RawForecasts[index].LowF = CelsiusToFahrenheit(cityWeather.RawForecasts[index].LowC);
                }
                else
                {
                    xweather = xelem.Element("{http://www.accuweather.com}hightemperature");
                    if (null == xweather)
                    {
                        return false;
                    }
                    cityWeather.RawForecasts[index].HighF = Convert.ToInt32(xweather.Value);

                    xweather = xelem.Element("{http://www.accuweather.com}lowtemperature");
                    if (null == xweather)
                    {
                        return false;
                    }
                    cityWeather.RawForecasts[index].LowF = Convert.ToInt32(xweather.Value);

                    cityWeather.RawForecasts[index].HighC = FahrenheitToCelsius(cityWeather.RawForecasts[index].HighF);
                    cityWeather.RawForecasts[index].LowC = FahrenheitToCelsius(cityWeather.RawForecasts[index].LowF);
                }
                
            }
            return true;
        }

        /// <summary>
        /// Reads today's current temperature in both scales and today's condition into index 0,
        /// then derives a current temperature for days 1 to 4, which the forecast pass must already
        /// have created.
        /// </summary>
        private bool ParseCurrentWeather(CityWeather cityWeather, XElement elemCurWeather)
        {
            if (null == elemCurWeather)
            {
                return false;
            }

            // The flag is set before any check below, so it stays set even when this parse later
            // returns false.
            cityWeather.RawForecasts[0].IsToday = true;

            XElement xelem = null;
            XAttribute xattr = null;

            xelem = elemCurWeather.Element("temp");
            if(null == xelem)
            {
                return false;
            }
            xattr = xelem.Attribute("c");
            if(null == xattr)
            {
                return false;
            }
            cityWeather.RawForecasts[0].CurrentC = Convert.ToInt32(xattr.Value);
            xattr = xelem.Attribute("f");
            if(null == xattr)
            {
                return false;
            }
            cityWeather.RawForecasts[0].CurrentF = Convert.ToInt32(xattr.Value);

            xelem = elemCurWeather.Element("condition");
            if(null == xelem)
            {
                return false;
            }
            xattr = xelem.Attribute("icon");
            if(null == xattr)
            {
                return false;
            }
            // Today's condition from the current section replaces the one the forecast pass stored
            // for day 1.
            cityWeather.RawForecasts[0].Condition = (WeatherCondition)Convert.ToInt32(xattr.Value);

            // Accu's api didn't provide temp for 4 days after today, we calculate it.
            for (int i=1; i<NUM_OF_FORECASTS; i++)
            {
                // Integer division truncates toward zero: a high of 20 and a low of 13 give 16,
                // and a high of -3 and a low of -8 give -5.
                cityWeather.RawForecasts[i].CurrentC = (cityWeather.RawForecasts[i].HighC + cityWeather.RawForecasts[i].LowC)/2;
                cityWeather.RawForecasts[i].CurrentF = (cityWeather.RawForecasts[i].HighF + cityWeather.RawForecasts[i].LowF)/2;
            }

            return true;
        }

        /// <summary>
        /// Namespaced counterpart of ParseCurrentWeather. It reads today's temperature in the scale
        /// given by tempIsCelsius and converts it to the other, then reads the weather icon and the
        /// detail URL, all of which are required. It then derives days 1 to 4 the same way.
        /// </summary>
        private bool ParseCurrentWeather2(bool tempIsCelsius, CityWeather cityWeather, XElement elemCurWeather)
        {
            if (null == elemCurWeather)
            {
                return false;
            }

            cityWeather.RawForecasts[0].IsToday = true;

            XElement xelem = null;

            // The same temperature element is read in both branches; only the scale it is stored
            // in and which one is converted differ.
            if (tempIsCelsius)
            {
                xelem = elemCurWeather.Element("{http://www.accuweather.com}temperature");
                if (null == xelem)
                {
                    return false;
                }
                cityWeather.RawForecasts[0].CurrentC = Convert.ToInt32(xelem.Value);
                cityWeather.RawForecasts[0].CurrentF = CelsiusToFahrenheit(cityWeather.RawForecasts[0].CurrentC);
            }
            else
            {
                xelem = elemCurWeather.Element("{http://www.accuweather.com}temperature");
                if(null == xelem)
                {
                    return false;
                }
                cityWeather.RawForecasts[0].CurrentF = Convert.ToInt32(xelem.Value);
                cityWeather.RawForecasts[0].CurrentC = FahrenheitToCelsius(cityWeather.RawForecasts[0].CurrentF);
            }


            xelem = elemCurWeather.Element("{http://www.accuweather.com}weathericon");
            if(null == xelem)
            {
                return false;
            }
            cityWeather.RawForecasts[0].Condition = (WeatherCondition)Convert.ToInt32(xelem.Value);

            // url, web more detail
            xelem = elemCurWeather.Element("{http://www.accuweather.com}url");
            if (null == xelem)
            {
                return false;
            }
            // The detail URL is required here; a reply without it fails the whole weather parse
            // even when all temperatures were read.
            cityWeather.MoreDetailOnlineURL = xelem.Value;


            // Accu's api didn't provide temp for 4 days after today, we calculate it.
            for (int i = 1; i < NUM_OF_FORECASTS; i++)
            {
                cityWeather.RawForecasts[i].CurrentC = (cityWeather.RawForecasts[i].HighC + cityWeather.RawForecasts[i].LowC) / 2;
                cityWeather.RawForecasts[i].CurrentF = (cityWeather.RawForecasts[i].HighF + cityWeather.RawForecasts[i].LowF) / 2;
            }

            return true;
        }

        /// <summary>
        /// Takes the first location element of the city list and copies its display name and
        /// location attribute into cityWeather.City, which the caller must already have created.
        /// </summary>
        private bool ParseCityName(CityWeather cityWeather, XElement elemCityList)
        {
            if (null == elemCityList)
            {
                return false;
            }

            XElement xelem = null;
            XAttribute xattr = null;

            xelem = elemCityList.Element("{http://www.accuweather.com}location");
            if (null == xelem)
            {
                return false;
            }
            // With this setting on, a countryCode attribute is required, and Taiwan and Japan
            // locations ("tw" or "jp", any case) are named by adminArea, while other countries are
            // still named by city.
            if (SettingManager.UseTWJPAdminArea)
            {
                xattr = xelem.Attribute("countryCode");
                if (null == xattr)
                {
                    return false;
                }
                // ToLower uses the current culture; for these two codes the lowercase forms are
                // plain ASCII in common cultures.
                if (xattr.Value.ToLower() == "tw" || xattr.Value.ToLower() == "jp")
                {
                    xattr = xelem.Attribute("adminArea");
                }
                else
                {
                    xattr = xelem.Attribute("city");
                }
            }
            else
            {
                xattr = xelem.Attribute("city");
            }
            if (null == xattr)
            {
                return false;
            }
            // Whichever attribute was picked, it must be present or the parse fails before
            // anything is written to City.
            cityWeather.City.CityName = xattr.Value;

            xattr = xelem.Attribute("location");
            if (null == xattr)
            {
                return false;
            }
            cityWeather.City.LocationCode = xattr.Value;

            return true;
        }

        /// <summary>
        /// Widens each day's low and high so they include that day's current value. For example, a
        /// current value of 30 C with a high of 28 C raises the high to 30 C, and each scale is
        /// adjusted on its own.
        /// </summary>
        private void CorrectTemperatureConflict(CityWeather cityWeather)
        {
            // All five entries must exist at this point, since each one is read without a null
            // check.
            for (int i = 0; i < NUM_OF_FORECASTS; i++)
            {
                // DailyWeatherInfo is a class here, so the changes made through info land in the
                // array entries themselves.
                DailyWeatherInfo info = cityWeather.RawForecasts[i];

                // correct Celsius
                if (info.CurrentC < info.LowC)
                {
                    info.LowC = info.CurrentC;
                }
                if (info.CurrentC > info.HighC)
                {
                    info.HighC = info.CurrentC;
                }

                // correct Fahrenheit
                if (info.CurrentF < info.LowF)
                {
                    info.LowF = info.CurrentF;
                }
                if (info.CurrentF > info.HighF)
                {
                    info.HighF = info.CurrentF;
                }
            }
        }
    }
}
