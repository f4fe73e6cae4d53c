namespace BRARIBEX.WeatherService
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;

    /// <summary>
    /// 天氣相關的 serializer
    /// </summary>
    internal class WeatherSerializer
    {
        /// <summary>
        /// The MyLocation location code is kept in application settings under this key, not in the
        /// binary stream. There is one slot, so the last MyLocation city written overwrites the
        /// value for all readers.
        /// </summary>
        private const string SETTING_MYLOCATION_LOCATION_CODE = "SETTING_MYLOCATION_LOCATION_CODE";

        private const string SETTING_MYLOCATION_MORE_DETAIL_ONLINE_URL = "SETTING_MYLOCATION_MORE_DETAIL_ONLINE_URL";

        /// <summary>
        /// Writes the CityInfo object to writer.
        /// </summary>
        /// <param name="writer">A BinaryWriter used to record <paramref name="cityInfo"/>.</param>
        /// <param name="cityInfo">CityInfo written to <paramref name="writer"/>.</param>
        public static void Serialize(BinaryWriter writer, CityInfo cityInfo)
        {
            // The field order here is the stored format and must match DeserializeCityInfo
            // exactly. Reordering, adding or removing a write makes data saved earlier unreadable.
            writer.Write((int)(cityInfo.Type));

            // BinaryWriter.Write(string) throws on null, so CityCode and CityName must be non-null
            // here.
            writer.Write(cityInfo.CityCode);

            writer.Write(cityInfo.CityName);

            // Only MyLocation cities carry coordinates in the stream. The reader uses the type it
            // has just read to decide whether to read these two doubles.
            if (cityInfo.Type == CityType.MyLocation)
            {
                writer.Write(cityInfo.Longitude);

                writer.Write(cityInfo.Latitude);

                try
                {
                    IsolatedStorageSettings ist = IsolatedStorageSettings.ApplicationSettings;
                    // An empty string stands in for a null location code. The settings key then
                    // always exists after a MyLocation write.
                    ist[SETTING_MYLOCATION_LOCATION_CODE] = cityInfo.LocationCode != null ? cityInfo.LocationCode : "";
                }
                catch (Exception ex)
                {
                    LogUtil.Error("WeatherSerializer.Serialize() try to set location code, error! exception: {0}, callstack: {1}", ex, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Writes the DailyWeatherInfo object to writer.
        /// </summary>
        /// <param name="writer">A BinaryWriter used to record <paramref name="dailyWeatherInfo"/>.</param>
        /// <param name="dailyWeatherInfo">DailyWeatherInfo written to <paramref name="writer"/>.</param>
        public static void Serialize(BinaryWriter writer, DailyWeatherInfo dailyWeatherInfo)
        {
            // Each daily record has eight Int32 values and one Boolean, which is 33 bytes in this
            // order. DeserializeDailyWeatherInfo must read them in the same sequence.
            writer.Write(dailyWeatherInfo.DayOfWeek);

            writer.Write((int)(dailyWeatherInfo.Condition));

            writer.Write(dailyWeatherInfo.HighC);

            writer.Write(dailyWeatherInfo.HighF);

            writer.Write(dailyWeatherInfo.LowC);

            writer.Write(dailyWeatherInfo.LowF);

            writer.Write(dailyWeatherInfo.IsToday);

            writer.Write(dailyWeatherInfo.CurrentC);

            writer.Write(dailyWeatherInfo.CurrentF);
        }

        /// <summary>
        /// Writes the CityWeather object to writer.
        /// </summary>
        /// <param name="writer">A BinaryWriter used to record <paramref name="cityWeather"/>.</param>
        /// <param name="cityWeather">CityWeather written to <paramref name="writer"/>.</param>
        public static void Serialize(BinaryWriter writer, CityWeather cityWeather)
        {
            // Null entries are counted out, so the stored count matches the number of records
            // written below. For example, { a, null, b } stores 2 followed by a and b, and reads
            // back as a two-element array with no gap.
            int forecastCount = 0;
            if (cityWeather.RawForecasts != null)
            {
                for (int i = 0; i < cityWeather.RawForecasts.Length; ++i)
                {
                    if (cityWeather.RawForecasts[i] != null)
                    {
                        ++forecastCount;
                    }
                }
            }

            // Serialize(writer, CityInfo) reads cityInfo.Type, so City must be non-null at this
            // point.
            Serialize(writer, cityWeather.City);

            writer.Write(forecastCount);
            // When there are no forecasts, only the count 0 is written. DeserializeCityWeather
            // then leaves RawForecasts unset rather than creating an empty array.
            if (forecastCount > 0)
            {
                for (int i = 0; i < cityWeather.RawForecasts.Length; ++i)
                {
                    if (cityWeather.RawForecasts[i] != null)
                    {
                        Serialize(writer, cityWeather.RawForecasts[i]);
                    }
                }
            }

            // RealLastUpdateTime comes before LastUpdateTime. DeserializeCityWeather reads them in
            // this same order.
            Serialize(writer, cityWeather.RealLastUpdateTime);
            Serialize(writer, cityWeather.LastUpdateTime);

            if (cityWeather.City != null && cityWeather.City.Type == CityType.MyLocation)
            {
                try
                {
                    IsolatedStorageSettings ist = IsolatedStorageSettings.ApplicationSettings;
                    // The more-detail URL also lives in settings rather than the stream, with an
                    // empty string standing in for null.
                    ist[SETTING_MYLOCATION_MORE_DETAIL_ONLINE_URL] = cityWeather.MoreDetailOnlineURL != null ? cityWeather.MoreDetailOnlineURL : "";
                }
                catch (Exception ex)
                {
                    LogUtil.Error("WeatherSerializer.Serialize() try to set location code, error! exception: {0}, callstack: {1}", ex, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Writes the DateTime object to writer.
        /// </summary>
        /// <param name="writer">A BinaryWriter used to record <paramref name="dateTime"/>.</param>
        /// <param name="dateTime">DateTime written to <paramref name="writer"/>.</param>
        public static void Serialize(BinaryWriter writer, DateTime dateTime)
        {
            // Each date is written as seven Int32 values, which is 28 bytes. For example,
            // 2011-03-05 14:07:09.250 is stored as 2011, 3, 5, 14, 7, 9, 250. DateTimeKind and
            // ticks below one millisecond are not stored, so a round trip gives an Unspecified
            // value truncated to the millisecond.
            writer.Write(dateTime.Year);

            writer.Write(dateTime.Month);

            writer.Write(dateTime.Day);

            writer.Write(dateTime.Hour);

            writer.Write(dateTime.Minute);

            writer.Write(dateTime.Second);

            writer.Write(dateTime.Millisecond);
        }

        /// <summary>
        /// Reads BinaryReader object returned from CityInfo to structured CityInfo.
        /// <returns>The structured CityInfo.</returns>
        /// </summary>
        /// <param name="reader">A BinaryReader used to get the structured CityInfo.</param>
        public static CityInfo DeserializeCityInfo(BinaryReader reader)
        {
            CityInfo cityInfo = new CityInfo();
            // The enum is restored from its stored Int32 without a range check. Any integer read
            // back becomes a CityType value.
            cityInfo.Type = (CityType)(reader.ReadInt32());

            cityInfo.CityCode = reader.ReadString();

            cityInfo.CityName = reader.ReadString();

            if (cityInfo.Type == CityType.MyLocation)
            {
                cityInfo.Longitude = reader.ReadDouble();

                cityInfo.Latitude = reader.ReadDouble();

                // Whatever the settings hold, the restored LocationCode is never null. A missing
                // key or a settings error both yield an empty string.
                string locationCode = "";

                try
                {
                    IsolatedStorageSettings ist = IsolatedStorageSettings.ApplicationSettings;
                    // TryGetValue can set the out value to null when the key is missing. The
                    // explicit reset keeps the empty-string rule.
                    if (ist.TryGetValue(SETTING_MYLOCATION_LOCATION_CODE, out locationCode) == false)
                    {
                        locationCode = "";
                    }
                }
                catch (Exception ex)
                {
                    locationCode = "";
                    LogUtil.Error("WeatherSerializer.DeserializeCityInfo() try to get location code, error! exception: {0}, callstack: {1}", ex, ex.StackTrace);
                }

                cityInfo.LocationCode = locationCode;
            }

            return cityInfo;
        }

        /// <summary>
        /// Reads BinaryReader object returned from DailyWeatherInfo to structured DailyWeatherInfo.
        /// <returns>The structured DailyWeatherInfo.</returns>
        /// </summary>
        /// <param name="reader">A BinaryReader used to get the structured DailyWeatherInfo.</param>
        public static DailyWeatherInfo DeserializeDailyWeatherInfo(BinaryReader reader)
        {
            DailyWeatherInfo dailyWeatherInfo = new DailyWeatherInfo();
            dailyWeatherInfo.DayOfWeek = reader.ReadInt32();

            dailyWeatherInfo.Condition = (WeatherCondition)(reader.ReadInt32());

            dailyWeatherInfo.HighC = reader.ReadInt32();

            dailyWeatherInfo.HighF = reader.ReadInt32();

            dailyWeatherInfo.LowC = reader.ReadInt32();

            dailyWeatherInfo.LowF = reader.ReadInt32();

            dailyWeatherInfo.IsToday = reader.ReadBoolean();

            dailyWeatherInfo.CurrentC = reader.ReadInt32();

            dailyWeatherInfo.CurrentF = reader.ReadInt32();

            return dailyWeatherInfo;
        }

        /// <summary>
        /// Reads BinaryReader object returned from cityWeather to structured CityWeather.
        /// <returns>The structured CityWeather.</returns>
        /// </summary>
        /// <param name="reader">A BinaryReader used to get the structured CityWeather.</param>
        public static CityWeather DeserializeCityWeather(BinaryReader reader)
        {
            CityWeather cityWeather = new CityWeather();
            cityWeather.City = DeserializeCityInfo(reader);
            // This count must be the one written by Serialize(writer, CityWeather). A zero or
            // negative value reads no forecast records.
            int forecastCount = reader.ReadInt32();

            if (forecastCount > 0)
            {
                cityWeather.RawForecasts = new DailyWeatherInfo[forecastCount];
                for (int i = 0; i < forecastCount; ++i)
                {
                    cityWeather.RawForecasts[i] = DeserializeDailyWeatherInfo(reader);
                }
            }

            cityWeather.RealLastUpdateTime = DeserializeDateTime(reader);
            cityWeather.LastUpdateTime = DeserializeDateTime(reader);

            // The URL is read only for MyLocation cities, matching the write side. For other
            // cities, MoreDetailOnlineURL keeps whatever value a new CityWeather starts with.
            if (cityWeather.City != null && cityWeather.City.Type == CityType.MyLocation)
            {
                string moreDetailOnlineUrl = "";

                try
                {
                    IsolatedStorageSettings ist = IsolatedStorageSettings.ApplicationSettings;
                    if (ist.TryGetValue(SETTING_MYLOCATION_MORE_DETAIL_ONLINE_URL, out moreDetailOnlineUrl) == false)
                    {
                        moreDetailOnlineUrl = "";
                    }
                }
                catch (Exception ex)
                {
                    moreDetailOnlineUrl = "";
                    LogUtil.Error("WeatherSerializer.DeserializeCityInfo() try to get more detail online url, error! exception: {0}, callstack: {1}", ex, ex.StackTrace);
                }

                cityWeather.MoreDetailOnlineURL = moreDetailOnlineUrl;
            }

            return cityWeather;
        }

        /// <summary>
        /// Reads BinaryReader object returned from DateTime to structured DateTime.
        /// <returns>The structured DateTime.</returns>
        /// </summary>
        /// <param name="reader">A BinaryReader used to get the structured DateTime.</param>
        public static DateTime DeserializeDateTime(BinaryReader reader)
        {
            int year = reader.ReadInt32();

            int month = reader.ReadInt32();

            int day = reader.ReadInt32();

            int hour = reader.ReadInt32();

            int minute = reader.ReadInt32();

            int second = reader.ReadInt32();

            int millisecond = reader.ReadInt32();

            // The DateTime constructor throws ArgumentOutOfRangeException if the stored parts do
            // not form a valid date, such as a month of 0.
            return new DateTime(year, month, day, hour, minute, second, millisecond);
        }

        /// <summary>
        /// Writes the CityInfo object contained in CityInfo cache to writer.
        /// </summary>
        /// <param name="writer">A BinaryWriter used to record cached <paramref name="cityInfo"/>.</param>
        /// <param name="cityInfo">CityInfo written to <paramref name="writer"/>.</param>
        public static void SerializeCityInfoCache(BinaryWriter writer, CityInfo cityInfo)
        {
            // The cache layout is separate from the Serialize(CityInfo) layout: it has no Type and
            // no coordinates. The two must not be mixed on one stream. Optional fields are written
            // as an empty string when null. The other strings go straight to Write(string), which
            // throws on null.
            writer.Write(cityInfo.CityCode);
            writer.Write(cityInfo.CityName);
            writer.Write(cityInfo.CityNameSearch);
            writer.Write((cityInfo.CityNameSearchEng != null) ? cityInfo.CityNameSearchEng : "");
            writer.Write(cityInfo.CountryName);
            writer.Write(cityInfo.CountryNameSearch);
            writer.Write((cityInfo.CountryNameSearchEng != null) ? cityInfo.CountryNameSearchEng : "");
            writer.Write((cityInfo.StateName != null) ? cityInfo.StateName : "");
            writer.Write((cityInfo.StateNameSearch != null) ? cityInfo.StateNameSearch : "");
            writer.Write(cityInfo.Timezone);
            writer.Write(cityInfo.TimezoneID);
        }

        /// <summary>
        /// Reads BinaryReader object returned from CityInfo to structured CityInfo.
        /// <returns>The structured CityInfo.</returns>
        /// </summary>
        /// <param name="reader">A BinaryReader used to get cached structured CityInfo.</param>
        public static CityInfo DeserializeCityInfoCache(BinaryReader reader)
        {
            CityInfo cityInfo = new CityInfo();
            // After a round trip, fields that were null come back as empty strings, because the
            // writer stored them that way.
            cityInfo.CityCode = reader.ReadString();
            cityInfo.CityName = reader.ReadString();
            cityInfo.CityNameSearch = reader.ReadString();
            cityInfo.CityNameSearchEng = reader.ReadString();
            cityInfo.CountryName = reader.ReadString();
            cityInfo.CountryNameSearch = reader.ReadString();
            cityInfo.CountryNameSearchEng = reader.ReadString();
            cityInfo.StateName = reader.ReadString();
            cityInfo.StateNameSearch = reader.ReadString();
            // Timezone and TimezoneID are read as Int32, so both must stay int-typed on the writer
            // side for the layout to line up.
            cityInfo.Timezone = reader.ReadInt32();
            cityInfo.TimezoneID = reader.ReadInt32();
            return cityInfo;
        }
    }
}
