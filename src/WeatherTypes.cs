namespace BRARIBEX.WeatherService
{
    /// <summary>
    /// <para>The type of a city in the city list.</para>
    /// </summary>
    public enum CityType
    {
        Normal = 0,
        MyLocation = 1,
    }

    /// <summary>
    /// <para>Why a single city could not be updated.</para>
    /// </summary>
    public enum SingleCityUpdateError
    {
        SCUE_ERROR_UPDATE_GEOPOSITION,
        SCUE_ERROR_UPDATE_CITY_WEATHER,
        SCUE_ERROR_UPDATE_MYLOCATION_WEATHER,
        SCUE_ERROR_UPDATE_MYLOCATION_NAME,
    }

    /// <summary>
    /// <para>How an update round of all cities ended.</para>
    /// </summary>
    public enum AllCityUpdateResult
    {
        ACUR_SUCCESS,
        ACUR_ERROR,
        ACUR_ERROR_NO_CONNECTION,
        ACUR_ERROR_CONNECTION_FAILED,
        ACUR_TIME_OUT,
    }

    /// <summary>
    /// State of one download of a city in the current round.
    /// </summary>
    internal enum DownloadStatus
    {
        DS_WAIT,
        DS_SUCCESS,
        DS_FAIL,
    }

    /// <summary>
    /// The kind of a download task of a round.
    /// </summary>
    internal enum UpdateTask
    {
        UT_UPDATE_CITY_WEATHER,
        UT_UPDATE_MYLOCATION_WEATHER,
        UT_UPDATE_MYLOCATION_NAME,
    }

    /// <summary>
    /// The languages of the city database, in the order its assembly and cache arrays are
    /// indexed: 0409, 0407, 040C, 0410, 0C0A.
    /// </summary>
    internal enum LanguageID
    {
        LID_ENGLISH,
        LID_GERMAN,
        LID_FRENCH,
        LID_ITALIAN,
        LID_SPANISH,
    }

    /// <summary>
    /// <para>The weather condition; each value is the icon number of the weather server's reply.</para>
    /// </summary>
    public enum WeatherCondition
    {
        Sunny = 1,
        MostlySunny = 2,
        PartlySunny = 3,
        IntermittentClouds = 4,
        HazySunshine = 5,
        MostlyCloudy = 6,
        MostlyCloudyWithShowers = 13,
        PartlySunnyWithShowers = 14,
        MostlyCloudyWithThunderShowers = 16,
        PartlyCloudyWithThunderShowers = 17,
        MostlyCloudyWithFlurries = 20,
        PartlySunnyWithFlurries = 21,
        MostlyCloudyWithSnow = 23,
        NightClear = 33,
        NightMostlyClear = 34,
        NightPartlyCloudy = 35,
        NightIntermittentClouds = 36,
        NightHazy = 37,
        NightMostlyCloudy = 38,
        NightPartlyCloudyWithShowers = 39,
        NightMostlyCloudyWithShowers = 40,
        NightPartlyCloudyWithThunderShowers = 41,
        NightMostlyCloudyWithThunderShowers = 42,
        NightMostlyCloudyWithFlurries = 43,
        NightMostlyCloudyWithMoreFlurries = 44,
    }
}
