/*
 * Holds one city's downloaded weather and tracks how its update is going. An updater calls
 * BeginDownload (and BeginUpdateGeoPosition for the position), then OnUpdateSuccess or
 * OnUpdateFail for each task, and polls IsDownloadComplete and IsDataUpdated. The per-task status
 * and "changed" flags those calls share are reset only by the Begin methods. A successful forecast
 * update replaces RawForecasts with the downloaded array, and Forecasts shifts that array so its
 * first entry lines up with today. For cities of type MyLocation, the location name and geo
 * position are tracked alongside the forecast.
 */
namespace BRARIBEX.WeatherService
{
    using System;
    using System.Collections.Generic;
    using BRARIBEX.Shell.Registry;

    /// <summary>
    /// <para>Indicates the weather data of city.</para>
    /// </summary>
    public sealed class CityWeather
    {
        /// <summary>
        /// Caps what Forecasts returns at today plus four following days, and bounds how far back
        /// the update day is searched.
        /// </summary>
        internal const int MAX_FORECAST_COUNT = 5;

        /// <summary>
        /// Results of CheckConditionTime; a condition that is neither a day nor a night value gives
        /// WEATHER_CONDITION_UNKNOWN.
        /// </summary>
        internal const int WEATHER_CONDITION_UNKNOWN = 0;
        internal const int WEATHER_CONDITION_DAY = 1;
        internal const int WEATHER_CONDITION_NIGHT = 2;

        /// <summary>
        /// <para>Gets the city info.</para>
        /// </summary>
        /// <value>The city info.</value>
        public CityInfo City { get; internal set; }

        /// <summary>
        /// <para>Gets the forecasts.It will return today and the
        /// following four days after today at a maximum.</para>
        /// </summary>
        /// <value>The forecasts.</value>
        public DailyWeatherInfo[] Forecasts
        {
            // Builds a new array on each read, except when the stored array is null or the update
            // was made today; in those cases RawForecasts itself is returned.
            get
            {
                List<DailyWeatherInfo> dailyWeatherInfos = new List<DailyWeatherInfo>();
                // Both values are truncated to midnight, so the update day and today are compared
                // by calendar day and not by time of day.
                DateTime date = LastUpdateTime.Date, currentDate = DateTime.Now.Date;

                if (RawForecasts == null)
                {
                    return RawForecasts;
                }
                else if (currentDate.CompareTo(date) < 0)
                {
                    LogUtil.Reg("Invalid status: current time < update time");
                    return null;
                }

                // The loop looks for how many days ago the update was made, from 0 to 3. If the
                // update is older than that, the loop ends with offset 4, so only the entry at
                // index 4 (if present) is returned.
                int offset = 0;
                for (; offset < MAX_FORECAST_COUNT - 1; offset++)
                {
                    DateTime dateCompare = currentDate.AddDays(-offset).Date;
                    if (dateCompare.Equals(date))
                    {
                        break;
                    }
                }

                // Update made today: the stored entries already start at today, so no shifting is
                // needed.
                if (offset == 0)
                {
                    return RawForecasts;
                }

                // The copy stops at the end of the stored array, which may hold fewer than
                // MAX_FORECAST_COUNT entries; e.g. five entries from 2 days ago give entries 2..4.
                for (int index = 0; index < MAX_FORECAST_COUNT - offset && offset + index < RawForecasts.Length; index++)
                {
                    dailyWeatherInfos.Add(RawForecasts[offset + index]);
                }

                return dailyWeatherInfos.ToArray();
            }
        }

        /// <summary>
        /// <para>Gets the server update time.</para>
        /// </summary>
        /// <value>The last update time.</value>
        public DateTime RealLastUpdateTime { get; internal set; }

        /// <summary>
        /// <para>Gets the update time from local system time.</para>
        /// </summary>
        /// <value>The last update time.</value>
        public DateTime LastUpdateTime { get; internal set; }

        /// <summary>
        /// <para>Gets the last update error.</para>
        /// </summary>
        /// <value>The last update error.</value>
        public SingleCityUpdateError? LastUpdateError { get; internal set; }

        /// <summary>
        /// <para>Gets the weather URL to browse online.</para>
        /// </summary>
        /// <value>The weather URL to browse online.</value>
        public string MoreDetailOnlineURL { get; internal set; }

        /// <summary>
        /// City stays null here and must be assigned before any status or update method runs, since
        /// they all dereference City.
        /// </summary>
        internal CityWeather()
        {
        }

        internal CityWeather(CityInfo _city)
        {
            City = _city;
        }

        /// <summary>
        /// Forecast entries as downloaded, with index 0 being the update day. Forecasts realigns
        /// them to the current day.
        /// </summary>
        internal DailyWeatherInfo[] RawForecasts
        {
            get;
            set;
        }

        /// <summary>
        /// Only clears the position flag. Position does not count towards IsDownloadComplete, only
        /// towards IsDataUpdated for MyLocation.
        /// </summary>
        internal void BeginUpdateGeoPosition()
        {
            this.IsGeoPositionUpdated = false;
        }

        /// <summary>
        /// Both statuses go to DS_WAIT even for cities that only download a forecast;
        /// IsDownloadComplete ignores the name status for those.
        /// </summary>
        internal void BeginDownload()
        {
            this.ForecastDownloadStatus = DownloadStatus.DS_WAIT;
            this.IsForecastUpdated = false;

            this.LocationNameDownloadStatus = DownloadStatus.DS_WAIT;
            this.IsLocationNameUpdated = false;
        }

        /// <summary>
        /// Complete means no tracked task is still waiting, whether it succeeded or failed.
        /// MyLocation needs both the forecast and the name to finish; other types need only the
        /// forecast.
        /// </summary>
        internal bool IsDownloadComplete()
        {
            if (this.City.Type == CityType.MyLocation)
            {
                return (this.ForecastDownloadStatus != DownloadStatus.DS_WAIT)
                    && (this.LocationNameDownloadStatus != DownloadStatus.DS_WAIT);
            }
            else
            {
                return this.ForecastDownloadStatus != DownloadStatus.DS_WAIT;
            }
        }

        /// <summary>
        /// Reports whether the last round changed anything worth showing. For MyLocation, a change
        /// in the forecast, position or name is enough.
        /// </summary>
        internal bool IsDataUpdated()
        {
            if (this.City.Type == CityType.MyLocation)
            {
                return this.IsForecastUpdated || this.IsGeoPositionUpdated || this.IsLocationNameUpdated;
            }
            else
            {
                return this.IsForecastUpdated;
            }
        }

        internal void OnUpdateGeoPositionSuccess(double longitude, double latitude)
        {
            // Compared before the new values are stored, and with exact double equality, so any
            // difference at all marks the position as updated.
            this.IsGeoPositionUpdated = (this.City.Longitude != longitude) || (this.City.Latitude != latitude);
            this.City.Longitude = longitude;
            this.City.Latitude = latitude;
            this.LastUpdateError = null;
        }

        internal void OnUpdateGeoPositionFail()
        {
            this.LastUpdateError = SingleCityUpdateError.SCUE_ERROR_UPDATE_GEOPOSITION;
        }

        internal void OnUpdateSuccess(UpdateTask task, CityWeather cityWeather)
        {
            switch (task)
            {
                case UpdateTask.UT_UPDATE_CITY_WEATHER:
                case UpdateTask.UT_UPDATE_MYLOCATION_WEATHER:
                    // When this setting is in the range 1 to 43, the first downloaded entry of the
                    // matching city has its Condition replaced by that value. This happens before
                    // the change check below, so the check sees the replaced value, and the
                    // replaced array is kept.
                    if (SettingManager.TokenConditionSP > 0 &&
                       SettingManager.TokenConditionSP <= 43)
                    {
                        DailyWeatherInfo result = null;

                        // The match is either "this is the MyLocation city" or, otherwise, the
                        // setting's city code equals this city's CityCode or LocationCode.
                        if (SettingManager.IsTokenMyLocation)
                        {
                            if (City.Type == CityType.MyLocation)
                            {
                                result = cityWeather.RawForecasts[0];
                            }
                        }
                        else
                        {
                            if (SettingManager.TokenCityCode != null)
                            {
                                if ((City.CityCode == SettingManager.TokenCityCode) ||
                                    (City.LocationCode == SettingManager.TokenCityCode))
                                {
                                    result = cityWeather.RawForecasts[0];
                                }
                            }
                        }

                        if (result != null)
                        {
                            result.Condition = (WeatherCondition)SettingManager.TokenConditionSP;
                        }
                    }

                    // Change detection must run before the new array is stored on the next lines.
                    // It flags a change when there was no previous array, when the lengths differ,
                    // or when any pair of entries differs; InfoEquals returns false for a null new
                    // entry.
                    this.IsForecastUpdated = false;
                    if ((this.RawForecasts == null) ||
                        (this.RawForecasts.Length != cityWeather.RawForecasts.Length))
                    {
                        this.IsForecastUpdated = true;
                    }
                    else
                    {
                        for (int index = 0; index < this.RawForecasts.Length; index++)
                        {
                            if (this.RawForecasts[index] == null || !this.RawForecasts[index].InfoEquals(cityWeather.RawForecasts[index]))
                            {
                                this.IsForecastUpdated = true;
                                break;
                            }
                        }
                    }

                    // The downloaded array is adopted as is rather than copied, together with both
                    // update times and the link, so Forecasts later shifts it using the new
                    // LastUpdateTime.
                    this.ForecastDownloadStatus = DownloadStatus.DS_SUCCESS;
                    this.RawForecasts = cityWeather.RawForecasts;
                    this.RealLastUpdateTime = cityWeather.RealLastUpdateTime;
                    this.LastUpdateTime = cityWeather.LastUpdateTime;
                    this.MoreDetailOnlineURL = cityWeather.MoreDetailOnlineURL;
                    break;
                case UpdateTask.UT_UPDATE_MYLOCATION_NAME:
                    LogUtil.Reg("   downloaded city name: {0}, downloaded location code: {1}",
                        cityWeather.City.CityName, cityWeather.City.LocationCode);
                    // Only a change in CityName sets the flag. LocationCode is overwritten without
                    // affecting it.
                    this.IsLocationNameUpdated = this.City.CityName != cityWeather.City.CityName;
                    this.LocationNameDownloadStatus = DownloadStatus.DS_SUCCESS;
                    this.City.CityName = cityWeather.City.CityName;
                    this.City.LocationCode = cityWeather.City.LocationCode;
                    break;
            }

            // Cleared for every task, including task values not handled by the switch.
            this.LastUpdateError = null;
        }

        /// <summary>
        /// A failure only marks the task as finished and unchanged and records which task failed.
        /// Previously stored forecasts, names and times are kept.
        /// </summary>
        internal void OnUpdateFail(UpdateTask task)
        {
            switch (task)
            {
                case UpdateTask.UT_UPDATE_CITY_WEATHER:
                    this.IsForecastUpdated = false;
                    this.ForecastDownloadStatus = DownloadStatus.DS_FAIL;
                    this.LastUpdateError = SingleCityUpdateError.SCUE_ERROR_UPDATE_CITY_WEATHER;
                    break;
                case UpdateTask.UT_UPDATE_MYLOCATION_WEATHER:
                    this.IsForecastUpdated = false;
                    this.ForecastDownloadStatus = DownloadStatus.DS_FAIL;
                    this.LastUpdateError = SingleCityUpdateError.SCUE_ERROR_UPDATE_MYLOCATION_WEATHER;
                    break;
                case UpdateTask.UT_UPDATE_MYLOCATION_NAME:
                    this.IsLocationNameUpdated = false;
                    this.LocationNameDownloadStatus = DownloadStatus.DS_FAIL;
                    this.LastUpdateError = SingleCityUpdateError.SCUE_ERROR_UPDATE_MYLOCATION_NAME;
                    break;
            }
        }

        internal bool IsForecastUpdated { get; private set; }

        internal DownloadStatus ForecastDownloadStatus { get; private set; }

        internal bool IsGeoPositionUpdated { get; private set; }

        internal bool IsLocationNameUpdated { get; private set; }

        internal DownloadStatus LocationNameDownloadStatus { get; private set; }

        /// <summary>
        /// Maps a condition to day, night or unknown. Every WeatherCondition not listed, whatever
        /// it is, falls to WEATHER_CONDITION_UNKNOWN.
        /// </summary>
        internal int CheckConditionTime(WeatherCondition condition)
        {
            switch (condition)
            {
                case WeatherCondition.Sunny:
                case WeatherCondition.MostlySunny:
                case WeatherCondition.PartlySunny:
                case WeatherCondition.IntermittentClouds:
                case WeatherCondition.HazySunshine:
                case WeatherCondition.MostlyCloudy:
                case WeatherCondition.MostlyCloudyWithShowers:
                case WeatherCondition.PartlySunnyWithShowers:
                case WeatherCondition.MostlyCloudyWithThunderShowers:
                case WeatherCondition.PartlyCloudyWithThunderShowers:
                case WeatherCondition.MostlyCloudyWithFlurries:
                case WeatherCondition.PartlySunnyWithFlurries:
                case WeatherCondition.MostlyCloudyWithSnow:
                    return WEATHER_CONDITION_DAY;
                case WeatherCondition.NightClear:
                case WeatherCondition.NightMostlyClear:
                case WeatherCondition.NightPartlyCloudy:
                case WeatherCondition.NightIntermittentClouds:
                case WeatherCondition.NightHazy:
                case WeatherCondition.NightMostlyCloudy:
                case WeatherCondition.NightPartlyCloudyWithShowers:
                case WeatherCondition.NightMostlyCloudyWithShowers:
                case WeatherCondition.NightPartlyCloudyWithThunderShowers:
                case WeatherCondition.NightMostlyCloudyWithThunderShowers:
                case WeatherCondition.NightMostlyCloudyWithFlurries:
                case WeatherCondition.NightMostlyCloudyWithMoreFlurries:
                    return WEATHER_CONDITION_NIGHT;
                default:
                    return WEATHER_CONDITION_UNKNOWN;
            }
        }
    }
}
