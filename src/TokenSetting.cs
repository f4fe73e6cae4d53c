namespace BRARIBEX.WeatherService
{
    using System;

    /// <summary>
    /// The home-screen tile's values as kept in the registry; a value the registry does not hold
    /// stays null.
    /// </summary>
    internal class TokenSetting
    {
        public double? Latitude { get; set; }

        public double? Longitude { get; set; }

        public bool? IsMyLocation { get; set; }

        public string CityCode { get; set; }

        public string CityName { get; set; }

        public bool? IsCelsius { get; set; }

        public uint? Condition { get; set; }

        public int? Temperature { get; set; }

        public int? TemperatureLow { get; set; }

        public int? TemperatureHigh { get; set; }

        /// <summary>
        /// DateTime.MinValue, the default, until the registry gives a time.
        /// </summary>
        public DateTime LastUpdateTime { get; set; }
    }
}
