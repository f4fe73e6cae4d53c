namespace BRARIBEX.WeatherService
{
    using System.Collections.Generic;

    /// <summary>
    /// <para>Raised after the city list is put in a new order.</para>
    /// </summary>
    public delegate void Delegate_CityListRearranged();

    /// <summary>
    /// <para>Raised after a city is added to the city list.</para>
    /// </summary>
    public delegate void Delegate_CityAdded(string cityCode);

    /// <summary>
    /// <para>Raised after a city is removed from the city list.</para>
    /// </summary>
    public delegate void Delegate_CityDeleted(string cityCode);

    /// <summary>
    /// <para>Raised when a city's downloaded weather changed.</para>
    /// </summary>
    public delegate void Delegate_CityWeatherUpdated(CityWeather cityWeather);

    /// <summary>
    /// <para>Raised when my location got a new name.</para>
    /// </summary>
    public delegate void Delegate_CityNameUpdated(CityWeather cityWeather);

    /// <summary>
    /// <para>Raised when a city could not be updated.</para>
    /// </summary>
    public delegate void Delegate_CityWeatherUpdateFailed(CityWeather cityWeather, SingleCityUpdateError error);

    /// <summary>
    /// <para>Raised once when an update round of all cities ends.</para>
    /// </summary>
    public delegate void Delegate_AllCityWeatherUpdateFinished(AllCityUpdateResult result);

    /// <summary>
    /// <para>The weather service that <see cref="WeatherService.GetInstance"/> hands to callers.</para>
    /// </summary>
    public interface IWeatherService
    {
        event Delegate_CityListRearranged OnCityListRearranged;
        event Delegate_CityAdded OnCityAdded;
        event Delegate_CityDeleted OnCityDeleted;
        event Delegate_CityWeatherUpdated OnCityWeatherUpdated;
        event Delegate_CityNameUpdated OnCityNameUpdated;
        event Delegate_CityWeatherUpdateFailed OnCityWeatherUpdateFailed;
        event Delegate_AllCityWeatherUpdateFinished OnAllCityWeatherUpdateFinished;

        void Init(string tokenCityCode);

        void OnlineUpdate(bool bAllowUseLocation);

        ICollection<CityWeather> GetCityWeatherList();

        CityWeather GetCityWeather(int index);

        CityWeather GetCityWeather(string cityCode);

        CityInfo GetCityInfo(int index);

        int GetCityCount();

        void PrepareSearch();

        IEnumerable<CityInfo> SearchCity(string _szKeyWord);

        CityInfo QueryCity(string _cityCode);

        void AddCity(CityInfo _city);

        void DeleteCity(int index);

        void DeleteCityList(int[] _cityIndexList);

        void RearrangeCityList(int[] _cityIndexList);

        void SaveDatabaseCache();

        void CheckIfNeedToSaveData();

        void UpdateAPI(string getWeatherByGeoLocation, string getWeatherByCityCode, string findCityName, string getWTBByGeoLocation);
    }
}
