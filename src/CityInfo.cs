namespace BRARIBEX.WeatherService
{
    using System;

    /// <summary>
    /// <para>The city information.</para>
    /// </summary>
    public sealed class CityInfo
    {
        /// <summary>
        /// <para>Gets the type of this city.</para>
        /// </summary>
        /// <value>The city type.</value>
        public CityType Type { get; internal set; }

        /// <summary>
        /// <para>Gets the CityCode of this city. CityCode is provided by BRARIBEX weather cloud server.
        /// If this city is my location, the city code will be uniquely provided by
        /// <see cref="SingleCityWeatherManager"/>. Otherwise, city code would only be
        /// provided by <see cref="SingleCityWeatherManager"/> if the device never update
        /// the specific city information on it.</para>
        /// </summary>
        /// <value>The city code.</value>
        public string CityCode { get; internal set; }

        /// <summary>
        /// <para>Gets the name of this city in yahoo format.</para>
        /// </summary>
        /// <value>The city name.</value>
        public string CityName { get; internal set; }

        /// <summary>
        /// <para>Gets the name of this state in yahoo format.</para>
        /// </summary>
        /// <value>The state name.</value>
        public string StateName { get; internal set; }

        /// <summary>
        /// <para>Gets the name of the country.</para>
        /// </summary>
        /// <value>The name of the country.</value>
        public string CountryName { get; internal set; }

        /// <summary>
        /// <para>Gets the country code in yahoo format.</para>
        /// </summary>
        /// <value>The country code.</value>
        public string CountryCode { get; internal set; }

        /// <summary>
        /// <para>Gets the timezone offset of this city.</para>
        /// </summary>
        /// <value>The timezone.</value>
        public int Timezone { get; internal set; }

        /// <summary>
        /// <para>Gets the timezone ID of this city. (e.g. GMT+9)</para>
        /// </summary>
        /// <value>The timezone ID.</value>
        public int TimezoneID { get; internal set; }

        /// <summary>
        /// <para>Gets the full name of this city. e.g. Taipei, Taiwan</para>
        /// </summary>
        /// <value>The full name of this city.</value>
        public string CityNameLong
        {
            get
            {
                // StateName is joined only when it is neither null nor empty, so a missing state
                // yields just CityName rather than a trailing comma; e.g. "Seattle" and "WA" give
                // "Seattle, WA".
                if (!string.IsNullOrEmpty(this.StateName))
                {
                    return CityName + ", " + StateName;
                }

                // CountryName is never part of this text, so two cities sharing a name and state
                // produce the same long name.
                return CityName;
            }
        }

        /// <summary>
        /// <para>Gets the longitude. If CityInfo is updated from
        /// <see cref="SingleCityWeatherManager"/>, it will be valid only if city
        /// type is MyLocation. Otherwise, the longitude can be anything.</para>
        /// </summary>
        /// <value>The longitude.</value>
        public double Longitude { get; internal set; }

        /// <summary>
        /// <para>Gets the latitude. If CityInfo is updated from
        /// <see cref="SingleCityWeatherManager"/>, it will be valid only if city
        /// type is MyLocation. Otherwise, the latitude can be anything.</para>
        /// </summary>
        /// <value>The latitude.</value>
        public double Latitude { get; internal set; }

        /// <summary>
        /// <para>Gets the city code for querying, with accented letters
        /// of the CityCode transformed.</para>
        /// </summary>
        /// <value>The city code for query.</value>
        public string CityCodeForQuery
        {
            // Computed on every read rather than stored, so it always follows the current
            // CityCode.
            get { return AccentLetterTransformer.Transform(CityCode); }
        }

        /// <summary>
        /// <para>Gets the unique location code to identify my location.
        /// Only CityInfo which type equals <see cref="CityType.MyLocation"/> will have
        /// valid location code.</para>
        /// </summary>
        /// <value>The location code.</value>
        public string LocationCode { get; internal set; }

        /// <summary>
        /// Instances are built only inside this assembly, which also owns every setter.
        /// </summary>
        internal CityInfo()
        {
        }

        /// <summary>
        /// Gets or sets the city name search.
        /// </summary>
        /// <value>The city name search.</value>
        internal string CityNameSearch { get; set; }

        /// <summary>
        /// Gets or sets the city name search eng.
        /// </summary>
        /// <value>The city name search eng.</value>
        internal string CityNameSearchEng { get; set; }

        /// <summary>
        /// Gets or sets the state name search.
        /// </summary>
        /// <value>The state name search.</value>
        internal string StateNameSearch { get; set; }

        /// <summary>
        /// Gets or sets the country name search.
        /// </summary>
        /// <value>The country name search.</value>
        internal string CountryNameSearch { get; set; }

        /// <summary>
        /// Gets or sets the name of the country name search eng.
        /// </summary>
        /// <value>The name of the country name search eng.</value>
        internal string CountryNameSearchEng { get; set; }
    }
}
