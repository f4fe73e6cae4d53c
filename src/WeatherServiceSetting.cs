/*
 * Persists the weather feature's data and settings: the user's city list, cached city weather, and
 * per-language city dictionary and index caches go to binary files in the application's isolated
 * storage, while the shared weather "token" values and default city lists are read from and
 * written to the registry under HKEY_LOCAL_MACHINE. Each file is written by building the whole
 * payload in a MemoryStream through a BinaryWriter and then writing it in one call, and each is
 * read back by loading the whole file into a byte array and reading it with a BinaryReader in the
 * same field order. The per-language index cache stores only city codes, so it can only be loaded
 * after the matching city dictionary cache, which supplies the CityInfo objects it points to.
 * Every public method catches its own exceptions, logs them and reports failure through a bool
 * result or a null out value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows;
using BRARIBEX.Shell.Registry;
using BRARIBEX.Debug.Log;
using System.Device.Location;
using System.Globalization;


namespace BRARIBEX.WeatherService
{
    /// <summary>
    /// Static-only helper: every member is static and all file access goes through the single
    /// shared isolated storage store below.
    /// </summary>
    class WeatherServiceSetting
    {
        #region Log Setting
        /// <summary>
        /// Isolated storage file holding the user's city list; its layout is an Int32 count
        /// followed by that many serialized CityInfo records.
        /// </summary>
        private const string LOG_FILE_USER_CITY_LIST = "weather_usercitylist.dat";
        /// <summary>
        /// Isolated storage file holding cached weather; same layout as the city list file, but
        /// with CityWeather records.
        /// </summary>
        private const string LOG_FILE_CITY_WEATHER = "weather_cityweather.dat";
        #endregion

        #region MyLocation Setting
        /// <summary>
        /// City code given to the synthetic first entry of the default user city list so it can be
        /// told apart from real city codes.
        /// </summary>
        private const string MYLOCATION_CITY_CODE = "BRARIBEX|MY|LOC|CODE";
        /// <summary>
        /// Display name given to that synthetic entry.
        /// </summary>
        private const string MYLOCATION_MARKER = "<<My location>>";

        #endregion

        #region RegSetting
        /// <summary>
        /// Registry subkey that holds the default city list values read by GetDefaultUserCityList.
        /// </summary>
        private const string REG_SUBKEY_WEATHER = @"Software\BRARIBEX\BRARIBEX_Weather";
        /// <summary>
        /// Registry subkey that holds the token values read by LoadTokenSetting and written by
        /// SaveTokenSetting.
        /// </summary>
        private const string REG_SUBKEY_WEATHER_TOKEN = @"Software\BRARIBEX\BRARIBEX_Weather\Token";
        /// <summary>
        /// String value holding a comma-separated list of city codes; it is tried first.
        /// </summary>
        private const string REG_DEFAULT_LOCATION_LIST = "DefaultLocationList";
        /// <summary>
        /// Prefix for numbered fallback values; the suffix runs from 1 up to
        /// MAX_DEFAULT_CITY_NUMBER, giving names like DefaultLocation1.
        /// </summary>
        private const string REG_DEFAULT_LOCATION = "DefaultLocation";
        private const string REG_TOKEN_LATITUDE = "Latitude";
        private const string REG_TOKEN_LONGITUDE = "Longitude";
        private const string REG_TOKEN_IS_MY_LOCATION = "IsMyLocation";
        private const string REG_TOKEN_CITY_CODE = "CityCode";
        private const string REG_TOKEN_CITY_NAME = "CityName";
        /// <summary>
        /// DWORD value where 0 is read as Celsius and any other value as not Celsius.
        /// </summary>
        private const string REG_TOKEN_TEMPERATURE_SCALE = "TemperatureScale";
        private const string REG_TOKEN_CONDITION = "Condition";
        private const string REG_TOKEN_TEMPERATURE = "Temperature";
        private const string REG_TOKEN_TEMPERATURE_LOW = "TemperatureLow";
        private const string REG_TOKEN_TEMPERATURE_HIGH = "TemperatureHigh";
        /// <summary>
        /// String value holding five colon-separated integers (year, month, day, hour, minute);
        /// seconds are not stored.
        /// </summary>
        private const string REG_TOKEN_LAST_UPDATE_TIME = "LastUpdateTime";
        #endregion

        #region CitySetting
        // the max default city number is 14
        private const int MAX_DEFAULT_CITY_NUMBER = 14;
        /// <summary>
        /// Dictionary cache file names, indexed by (int)LanguageID, so the order of entries must
        /// match the numeric values of that enum; a language value outside 0 to 4 throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string[] LOG_FILE_CITY_DIC = new string[] 
        { 
            "weather_citydic_0409.dat",
            "weather_citydic_0407.dat",
            "weather_citydic_040C.dat",				
            "weather_citydic_0410.dat",
            "weather_citydic_0C0A.dat"
        };
        /// <summary>
        /// Index cache file names, indexed the same way as LOG_FILE_CITY_DIC and in the same order,
        /// so the dictionary and index files for one language share an array position.
        /// </summary>
        private static string[] LOG_FILE_CITY_INDEX = new string[] 
        { 
            "weather_cityindex_0409.dat",
            "weather_cityindex_0407.dat",
            "weather_cityindex_040C.dat",				
            "weather_cityindex_0410.dat",
            "weather_cityindex_0C0A.dat"
        };
        #endregion

        #region private members
        /// <summary>
        /// Shared store obtained once when the class is first used; every save, load and existence
        /// check in this class goes through it.
        /// </summary>
        private static IsolatedStorageFile s_IsolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();

        /// <summary>
        /// Set once here and only returned by GetMinUpdateIntervalInMinute; nothing shown here
        /// changes it.
        /// </summary>
        private static uint s_nMinUpdateIntervalInMinute = 10;
        #endregion        

        #region internal static methods

        /// <summary>
        /// Writes the list to the user city list file, skipping null entries. The count must be
        /// written before the records, so the sequence is enumerated twice: once to count non-null
        /// items and once to serialize them, which means both passes must see the same items.
        /// Returns true only when the whole payload was written; a null list writes nothing and
        /// returns false.
        /// </summary>
        public static bool SaveUserCityList(IEnumerable<CityInfo> cityList)
        {
            LogUtil.Reg("+++SaveUserCityList()");
            
            bool bSuccess = false;
            DateTime now = DateTime.Now;
            try
            {
                // With a null list the existing file is left untouched and the method returns
                // false.
                if (cityList != null)
                {
                    // caculate city count
                    int nCityCount = 0;
                    foreach (var city in cityList)
                    {
                        if (city != null)
                        {
                            nCityCount++;
                        }
                    }

                    // FileMode.Create creates the file or truncates an existing one, so the
                    // previous contents are gone as soon as this line runs, before any record is
                    // serialized.
                    using (IsolatedStorageFileStream fs = s_IsolatedStorageFile.OpenFile(LOG_FILE_USER_CITY_LIST, FileMode.Create))
                    {
                        // The payload is assembled in memory first and copied to the file in one
                        // write once serialization has finished.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (BinaryWriter writer = new BinaryWriter(ms))
                            {
                                // Leading Int32 count read back by LoadUserCityList to size its
                                // array; for example, three entries of which one is null write a
                                // count of 2 followed by two records.
                                writer.Write(nCityCount);
                                foreach (var city in cityList)
                                {
                                    if (city != null)
                                    {
                                        WeatherSerializer.Serialize(writer, city);
                                    }
                                }

                                byte[] buffer = ms.GetBuffer();
                                fs.Write(buffer, 0, buffer.Length);

                                bSuccess = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any I/O or serialization failure ends up here; it is logged and the method
                // returns false.
                LogUtil.Error("SaveUserCityList() error! exception: {0}, callstack: {1}", e, e.StackTrace);
            }

            // Logs the elapsed time in milliseconds since the method started, whether or not the
            // save succeeded.
            LogUtil.Reg("---SaveUserCityList(): elapsed time: {0}", (DateTime.Now - now).TotalMilliseconds);
            return bSuccess;
        }

        /// <summary>
        /// Same flow as SaveUserCityList but writes CityWeather records to the weather file: count
        /// the non-null items, truncate the file, write the count, serialize each non-null item,
        /// then write the buffer. A null sequence returns false and leaves the file as it was.
        /// </summary>
        public static bool SaveCityWeather(IEnumerable<CityWeather> cityWeatherList)
        {
            LogUtil.Reg("+++SaveCityWeather()");

            bool bSuccess = false;
            DateTime now = DateTime.Now;
            try
            {
                if (cityWeatherList != null)
                {
                    // caculate city count
                    int nCityCount = 0;
                    foreach (var cityWeather in cityWeatherList)
                    {
                        if (cityWeather != null)
                        {
                            nCityCount++;
                        }
                    }

                    using (IsolatedStorageFileStream fs = s_IsolatedStorageFile.OpenFile(LOG_FILE_CITY_WEATHER, FileMode.Create))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (BinaryWriter writer = new BinaryWriter(ms))
                            {
                                // Count prefix that LoadCityWeather uses to decide how many
                                // records to read.
                                writer.Write(nCityCount);

                                foreach (var cityWeather in cityWeatherList)
                                {
                                    if (cityWeather != null)
                                    {
                                        WeatherSerializer.Serialize(writer, cityWeather);
                                    }
                                }

                                byte[] buffer = ms.GetBuffer();
                                fs.Write(buffer, 0, buffer.Length);

                                bSuccess = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("SaveCityWeather() error! exception: {0}, callstack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---SaveCityWeather(): elapsed time: {0}", (DateTime.Now - now).TotalMilliseconds);
            return bSuccess;
        }

        /// <summary>
        /// Reads the user city list file written by SaveUserCityList. It reads the whole file into
        /// memory, reads the Int32 count, then calls DeserializeCityInfo that many times in order.
        /// Returns true with a filled array only when the file exists and the count is positive;
        /// otherwise it returns false with cityList null.
        /// </summary>
        public static bool LoadUserCityList(out CityInfo[] cityList)
        {
            LogUtil.Reg("+++LoadUserCityList()");

            bool bSuccess = false;
            // The out value starts as null so every failure path, including a missing file, hands
            // back null.
            cityList = null;

            DateTime now = DateTime.Now;
            try
            {
                // A missing file is not an error: nothing is logged as an error and the result is
                // false.
                if (s_IsolatedStorageFile.FileExists(LOG_FILE_USER_CITY_LIST))
                {
                    using (IsolatedStorageFileStream fs = s_IsolatedStorageFile.OpenFile(LOG_FILE_USER_CITY_LIST, FileMode.Open))
                    {
                        // The buffer is sized to the full file length so that the reader below
                        // works on an in-memory copy rather than on the file stream.
                        byte[] buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, buffer.Length);

                        using (MemoryStream ms = new MemoryStream(buffer, false))
                        {
                            using (BinaryReader reader = new BinaryReader(ms))
                            {
                                int nCityCount = reader.ReadInt32();
                                // A count of zero or less returns false with null, so a list saved
                                // with no non-null entries reads back as a failure rather than as
                                // an empty array.
                                if (nCityCount > 0)
                                {
                                    cityList = new CityInfo[nCityCount];
                                    for (int i = 0; i < nCityCount; i++)
                                    {
                                        // Records are read in file order, so the array keeps the
                                        // order the list had when it was saved.
                                        cityList[i] = WeatherSerializer.DeserializeCityInfo(reader);
                                    }

                                    bSuccess = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Resets the out value so that a partially filled array is never returned after a
                // read error.
                cityList = null;
                LogUtil.Error("LoadUserCityList() error! exception: {0}, callstack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---LoadUserCityList(): elapsed time: {0}", (DateTime.Now - now).TotalMilliseconds);
            return bSuccess;
        }

        /// <summary>
        /// Reads the weather file written by SaveCityWeather using the same steps as
        /// LoadUserCityList; the result is true with an array only when the file exists, its count
        /// is positive and every record deserializes.
        /// </summary>
        public static bool LoadCityWeather(out CityWeather[] cityWeatherList)
        {
            LogUtil.Reg("+++LoadCityWeather()");

            bool bSuccess = false;
            cityWeatherList = null;

            DateTime now = DateTime.Now;
            try
            {
                if (s_IsolatedStorageFile.FileExists(LOG_FILE_CITY_WEATHER))
                {
                    using (IsolatedStorageFileStream fs = s_IsolatedStorageFile.OpenFile(LOG_FILE_CITY_WEATHER, FileMode.Open))
                    {
                        byte[] buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, buffer.Length);

                        using (MemoryStream ms = new MemoryStream(buffer, false))
                        {
                            using (BinaryReader reader = new BinaryReader(ms))
                            {
                                // Same count rule as LoadUserCityList: zero or a negative count
                                // gives false and a null array.
                                int nCityCount = reader.ReadInt32();
                                if (nCityCount > 0)
                                {
                                    cityWeatherList = new CityWeather[nCityCount];
                                    for (int i = 0; i < nCityCount; i++)
                                    {
                                        cityWeatherList[i] = WeatherSerializer.DeserializeCityWeather(reader);
                                    }

                                    bSuccess = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Discards a partially filled array when a record fails to deserialize.
                cityWeatherList = null;
                LogUtil.Error("LoadCityWeather() error! exception: {0}, callstack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---LoadCityWeather(): elapsed time: {0}", (DateTime.Now - now).TotalMilliseconds);
            return bSuccess;
        }

        /// <summary>
        /// Builds the initial user city list from one of three sources, tried in order: the
        /// comma-separated registry value, the numbered registry values, then a built-in list. The
        /// result always has one more entry than the chosen list, because slot 0 is the synthetic
        /// my-location entry.
        /// </summary>
        public static CityInfo[] GetDefaultUserCityList()
        {
            string[] defaultCityList = null;
            bool bSuccess = false;

            // read from registry
            try
            {
                StringBuilder value;
                // For example, a value of "A,B,C" splits into three codes. Split always returns at
                // least one element, so any string read here counts as success.
                if (RegManager.GetInstance().Registry.RegistryGetString(BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE, REG_SUBKEY_WEATHER, REG_DEFAULT_LOCATION_LIST, out value) &&
                    value != null)
                {
                    char[] separator = new char[] { ',' };
                    defaultCityList = value.ToString().Split(separator);
                    bSuccess = (defaultCityList.Length > 0);
                }

                // Fallback used only when the comma-separated value could not be read: reads
                // DefaultLocation1, DefaultLocation2 and so on up to DefaultLocation14, stopping
                // at the first value that is missing.
                if (!bSuccess)
                {
                    List<string> defaultCityListFromRegistry = new List<string>();
                    for (int i = 0; i < MAX_DEFAULT_CITY_NUMBER; i++)
                    {
                        if (!RegManager.GetInstance().Registry.RegistryGetString(
                            BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                            REG_SUBKEY_WEATHER,
                            string.Format("{0}{1}", REG_DEFAULT_LOCATION, i + 1),
                            out value) ||
                            value == null)
                        {
                            // Stops at the first gap; for example, if DefaultLocation1 and
                            // DefaultLocation2 exist but DefaultLocation3 does not, only two codes
                            // are used even if DefaultLocation4 exists.
                            break;
                        }
                        defaultCityListFromRegistry.Add(value.ToString());
                    }

                    // An empty result keeps bSuccess false so the built-in list is used.
                    if (defaultCityListFromRegistry.Count > 0)
                    {
                        defaultCityList = defaultCityListFromRegistry.ToArray();
                        bSuccess = true;
                    }
                }
            }
            catch (Exception e)
            {
                // A registry failure is logged and not rethrown; bSuccess stays false, so the
                // method still returns the built-in list.
                LogUtil.Error("get customization city list exception raised: {0}, stack trace: {1}", e, e.StackTrace);
            }

            // if registry doesn't has default city list, then use builtin city list
            if (!bSuccess)
            {
                // Built-in codes used when the registry gave nothing; with these six entries the
                // returned array has seven elements.
                defaultCityList = new string[] 
                {
                    "ASI|JP|JA041|TOKYO",
                    "ASI|TW|TW018|TAIPEI",
                    "EUR|ES|SP008|BARCELONA",
                    "EUR|UK|UK124|LONDON",
                    "NAM|US|WA|SEATTLE",
                    "EUR|FR|FR012|PARIS"
                };
            }

            // set default user city list
            CityInfo[] userCityList = new CityInfo[defaultCityList.Length + 1];
            // Slot 0 is always the my-location entry, filled with the marker code and name and
            // zero timezone values.
            userCityList[0] = new CityInfo();
            userCityList[0].Type = CityType.MyLocation;
            userCityList[0].CityCode = MYLOCATION_CITY_CODE;
            userCityList[0].CityName = MYLOCATION_MARKER;
            userCityList[0].Timezone = 0;
            userCityList[0].TimezoneID = 0;
            for (int i = 0; i < defaultCityList.Length; i++)
            {
                // Default cities get only their CityCode here; every other field keeps whatever
                // default CityInfo gives it.
                userCityList[i + 1] = new CityInfo();
                userCityList[i + 1].CityCode = defaultCityList[i];
            }

            return userCityList;
        }

        /// <summary>
        /// Writes the city dictionary cache for one language only if that language's file does not
        /// exist yet; an existing file returns true at once without comparing or rewriting it, even
        /// when cityDic is null. The existence check runs before the try block, so a language value
        /// outside the file name array throws to the caller instead of returning false.
        /// </summary>
        public static bool SaveAllCityCache(LanguageID language, Dictionary<string, CityInfo> cityDic)
        {
            // city cache file only save one time
            if (s_IsolatedStorageFile.FileExists(LOG_FILE_CITY_DIC[(int)language]))
            {
                return true;
            }

            LogUtil.Reg("+++SaveAllCityCache()");

            bool bSuccess = false;
            DateTime now = DateTime.Now;
            try
            {
                if (cityDic != null)
                {
                    // caculate city count
                    int nCityCount = cityDic.Count;

                    // The file is created only after the existence check, so for each language it
                    // is written by the first call that has a non-null dictionary.
                    using (IsolatedStorageFileStream fs = s_IsolatedStorageFile.OpenFile(LOG_FILE_CITY_DIC[(int)language], FileMode.Create))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (BinaryWriter writer = new BinaryWriter(ms))
                            {
                                // Layout: an Int32 entry count, then for each entry a
                                // length-prefixed key string followed by the city's cache record;
                                // LoadAllCityCache reads the fields back in this order.
                                writer.Write(nCityCount);

                                foreach (var city in cityDic)
                                {
                                    // BinaryWriter.Write(string) writes a length prefix before the
                                    // text, which BinaryReader.ReadString in LoadAllCityCache
                                    // relies on to read the key back.
                                    writer.Write(city.Key);
                                    WeatherSerializer.SerializeCityInfoCache(writer, city.Value);
                                }

                                byte[] buffer = ms.GetBuffer();
                                fs.Write(buffer, 0, buffer.Length);

                                bSuccess = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("SaveAllCityCache() error! exception: {0}, callstack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---SaveAllCityCache(): elapsed time: {0}", (DateTime.Now - now).TotalMilliseconds);
            return bSuccess;
        }

        /// <summary>
        /// Writes the per-language index cache once, using the same early-return rule as
        /// SaveAllCityCache. Only each city's CityCode is stored, not the CityInfo itself, so
        /// loading needs the city dictionary to turn codes back into objects. Returns true if the
        /// file already exists or the write completes.
        /// </summary>
        public static bool SaveCityIndexCache(LanguageID language, Dictionary<char, LinkedList<CityInfo>> cityIndex)
        {
            // city index cache file only save one time
            if (s_IsolatedStorageFile.FileExists(LOG_FILE_CITY_INDEX[(int)language]))
            {
                return true;
            }

            LogUtil.Reg("+++SaveCityIndexCache()");

            bool bSuccess = false;
            DateTime now = DateTime.Now;
            try
            {
                if (cityIndex != null)
                {
                    // caculate index count
                    int nIndexCount = cityIndex.Count;

                    using (IsolatedStorageFileStream fs = s_IsolatedStorageFile.OpenFile(LOG_FILE_CITY_INDEX[(int)language], FileMode.Create))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (BinaryWriter writer = new BinaryWriter(ms))
                            {
                                // Layout: an Int32 number of index keys, then for each key a char,
                                // an Int32 city count and that many city-code strings.
                                writer.Write(nIndexCount);

                                foreach (var index in cityIndex)
                                {
                                    // Writes the char key with the writer's default UTF-8
                                    // encoding; LoadCityIndexCache reads it back with ReadChar.
                                    writer.Write(index.Key);
                                    // LINQ Count() on a LinkedList returns its Count property, so
                                    // the list is not walked twice here.
                                    int nCityCount = index.Value.Count();
                                    writer.Write(nCityCount);
                                    foreach (var city in index.Value)
                                    {
                                        // Each stored code must also be a key of the city
                                        // dictionary used at load time, or LoadCityIndexCache
                                        // fails for the whole file.
                                        writer.Write(city.CityCode);
                                    }
                                }

                                byte[] buffer = ms.GetBuffer();
                                fs.Write(buffer, 0, buffer.Length);

                                bSuccess = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("SaveCityIndexCache() error! exception: {0}, callstack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---SaveCityIndexCache(): elapsed time: {0}", (DateTime.Now - now).TotalMilliseconds);
            return bSuccess;
        }

        /// <summary>
        /// Reads one language's dictionary cache: an Int32 count, then that many key strings, each
        /// followed by a CityInfo cache record. Returns true with a dictionary presized to the
        /// count when the file exists and the count is positive; otherwise false with null.
        /// </summary>
        public static bool LoadAllCityCache(LanguageID language, out Dictionary<string, CityInfo> cityDic)
        {
            LogUtil.Reg("+++LoadAllCityCache()");

            bool bSuccess = false;
            cityDic = null;

            DateTime now = DateTime.Now;
            try
            {
                if (s_IsolatedStorageFile.FileExists(LOG_FILE_CITY_DIC[(int)language]))
                {
                    using (IsolatedStorageFileStream fs = s_IsolatedStorageFile.OpenFile(LOG_FILE_CITY_DIC[(int)language], FileMode.Open))
                    {
                        byte[] buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, buffer.Length);

                        using (MemoryStream ms = new MemoryStream(buffer, false))
                        {
                            using (BinaryReader reader = new BinaryReader(ms))
                            {
                                int nCityCount = reader.ReadInt32();
                                // A zero or negative count gives false and a null dictionary, as
                                // in the list loaders.
                                if (nCityCount > 0)
                                {
                                    cityDic = new Dictionary<string, CityInfo>(nCityCount);
                                    for (int i = 0; i < nCityCount; i++)
                                    {
                                        // The key is read before its record, matching the write
                                        // order in SaveAllCityCache; a repeated key makes Add
                                        // throw, which sends control to the catch and returns
                                        // false.
                                        cityDic.Add(reader.ReadString(), WeatherSerializer.DeserializeCityInfoCache(reader));
                                    }

                                    bSuccess = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                cityDic = null;
                LogUtil.Error("LoadAllCityCache() error! exception: {0}, callstack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---LoadAllCityCache(): elapsed time: {0}", (DateTime.Now - now).TotalMilliseconds);
            return bSuccess;
        }

        /// <summary>
        /// Rebuilds the char-to-cities index from the index cache by looking up each stored code in
        /// cityDic, so it must be called after LoadAllCityCache has produced the dictionary for the
        /// same language. Each list keeps the city order it was saved in.
        /// </summary>
        public static bool LoadCityIndexCache(LanguageID language, Dictionary<string, CityInfo> cityDic, out Dictionary<char, LinkedList<CityInfo>> cityIndex)
        {
            LogUtil.Reg("+++LoadCityIndexCache()");

            bool bSuccess = false;
            cityIndex = null;

            DateTime now = DateTime.Now;
            try
            {
                if (s_IsolatedStorageFile.FileExists(LOG_FILE_CITY_INDEX[(int)language]))
                {
                    using (IsolatedStorageFileStream fs = s_IsolatedStorageFile.OpenFile(LOG_FILE_CITY_INDEX[(int)language], FileMode.Open))
                    {
                        byte[] buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, buffer.Length);

                        using (MemoryStream ms = new MemoryStream(buffer, false))
                        {
                            using (BinaryReader reader = new BinaryReader(ms))
                            {
                                int nIndexCount = reader.ReadInt32();
                                if (nIndexCount > 0)
                                {
                                    cityIndex = new Dictionary<char, LinkedList<CityInfo>>(nIndexCount);
                                    for (int i = 0; i < nIndexCount; i++)
                                    {
                                        // Read order per key is char, count, then the codes,
                                        // matching SaveCityIndexCache.
                                        char c = reader.ReadChar();
                                        LinkedList<CityInfo> list = new LinkedList<CityInfo>();
                                        int nCityCount = reader.ReadInt32();
                                        for (int j = 0; j < nCityCount; j++)
                                        {
                                            // A code missing from cityDic throws
                                            // KeyNotFoundException and a null cityDic throws
                                            // NullReferenceException; either one makes the whole
                                            // load return false with a null index.
                                            list.AddLast(cityDic[reader.ReadString()]);
                                        }
                                        // Add throws on a repeated key character, which also ends
                                        // in the catch and a false result.
                                        cityIndex.Add(c, list);
                                    }

                                    bSuccess = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                cityIndex = null;
                LogUtil.Error("LoadCityIndexCache() error! exception: {0}, callstack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---LoadCityIndexCache(): elapsed time: {0}", (DateTime.Now - now).TotalMilliseconds);
            return bSuccess;
        }

        /// <summary>
        /// Reads each token value from the registry independently into a new TokenSetting. A value
        /// that is missing keeps the TokenSetting default, and a value that fails to parse is
        /// logged and replaced with null (or DateTime.MinValue for the time), without stopping the
        /// remaining reads. The result is true unless an exception escapes these per-field
        /// handlers, in which case it is false.
        /// </summary>
        public static bool LoadTokenSetting(out TokenSetting tokenSetting)
        {
            LogUtil.Reg("+++LoadTokenSetting()");

            bool bSuccess = false;
            tokenSetting = null;

            try
            {
                // init token
                tokenSetting = new TokenSetting();
                uint value = 0x0;
                StringBuilder sb = null;
                // Numbers are parsed with a fixed en-US culture so a stored "47.6" always reads as
                // 47.6, whatever the device's current culture uses as its decimal separator.
                IFormatProvider iProvider = new CultureInfo("en-US");

                // get latitude
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_LATITUDE,
                    out sb) &&
                    sb != null)
                {
                    try
                    {
                        tokenSetting.Latitude = double.Parse(sb.ToString(), iProvider);
                    }
                    catch (System.Exception e)
                    {
                        LogUtil.Error("   parse latitude exception raised: {0}, stacktrace: {1}", e, e.StackTrace);
                        // A malformed latitude becomes null instead of a default number, which
                        // leaves the value unknown.
                        tokenSetting.Latitude = null;
                    }
                }

                // get longitude
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_LONGITUDE,
                    out sb) &&
                    sb != null)
                {
                    try
                    {
                        tokenSetting.Longitude = double.Parse(sb.ToString(), iProvider);
                    }
                    catch (System.Exception e)
                    {
                        LogUtil.Error("   parse longitude exception raised: {0}, stacktrace: {1}", e, e.StackTrace);
                        tokenSetting.Longitude = null;
                    }
                }

                // get IsMyLocation
                if (RegManager.GetInstance().Registry.RegistryGetDWORD(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_IS_MY_LOCATION,
                    out value))
                {
                    // Only a stored 1 means true; 0, 2 or any other value means false.
                    tokenSetting.IsMyLocation = (value == 1 ? true : false);
                }

                // get CityCode
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_CITY_CODE,
                    out sb) &&
                    sb != null)
                {
                    tokenSetting.CityCode = sb.ToString();
                }

                // get CityName
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_CITY_NAME,
                    out sb) &&
                    sb != null)
                {
                    tokenSetting.CityName = sb.ToString();
                }

                // get IsCelsius
                if (RegManager.GetInstance().Registry.RegistryGetDWORD(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_TEMPERATURE_SCALE,
                    out value))
                {
                    // The mapping is inverted: a stored 0 means Celsius and any nonzero value
                    // means not Celsius.
                    tokenSetting.IsCelsius = (value == 0 ? true : false);
                }

                // get weather condition
                if (RegManager.GetInstance().Registry.RegistryGetDWORD(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_CONDITION,
                    out value))
                {
                    // The DWORD is stored as is, with no range check.
                    tokenSetting.Condition = value;
                }

                // get temperature info
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_TEMPERATURE,
                    out sb) &&
                    sb != null)
                {
                    try
                    {
                        // Integer parse only: "-3" gives -3, while "3.5" throws and the
                        // temperature becomes null.
                        tokenSetting.Temperature = int.Parse(sb.ToString(), iProvider);
                    }
                    catch (System.Exception e)
                    {
                        LogUtil.Error("   parse temperature exception raised: {0}, stacktrace: {1}", e, e.StackTrace);
                        tokenSetting.Temperature = null;
                    }
                }
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_TEMPERATURE_LOW,
                    out sb) &&
                    sb != null)
                {
                    try
                    {
                        tokenSetting.TemperatureLow = int.Parse(sb.ToString(), iProvider);
                    }
                    catch (System.Exception e)
                    {
                        LogUtil.Error("   parse temperature low exception raised: {0}, stacktrace: {1}", e, e.StackTrace);
                        tokenSetting.TemperatureLow = null;
                    }
                }
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_TEMPERATURE_HIGH,
                    out sb) &&
                    sb != null)
                {
                    try
                    {
                        tokenSetting.TemperatureHigh = int.Parse(sb.ToString(), iProvider);
                    }
                    catch (System.Exception e)
                    {
                        LogUtil.Error("   parse temperature high exception raised: {0}, stacktrace: {1}", e, e.StackTrace);
                        tokenSetting.TemperatureHigh = null;
                    }
                }

                // get last update time
                if (RegManager.GetInstance().Registry.RegistryGetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_LAST_UPDATE_TIME,
                    out sb) &&
                    sb != null)
                {
                    try
                    {
                        // Expects exactly five colon-separated integers; with any other count the
                        // time is left at its TokenSetting default and no error is logged.
                        char[] separator = new char[] { ':' };
                        string[] datetime = sb.ToString().Split(separator);
                        if (datetime != null && datetime.Length == 5)
                        {
                            int nYear = int.Parse(datetime[0], iProvider);
                            int nMonth = int.Parse(datetime[1], iProvider);
                            int nDay = int.Parse(datetime[2], iProvider);
                            int nHour = int.Parse(datetime[3], iProvider);
                            int nMinute = int.Parse(datetime[4], iProvider);
                            // Seconds are always zero because the saved format holds only up to
                            // minutes.
                            int nSecond = 0;
                            // The value is built as local time, matching the components that
                            // SaveTokenSetting writes.
                            tokenSetting.LastUpdateTime = new DateTime(nYear, nMonth, nDay, nHour, nMinute, nSecond, DateTimeKind.Local);
                        }
                    }
                    catch (System.Exception e)
                    {
                        LogUtil.Error("   parse last update time exception raised: {0}, stacktrace: {1}", e, e.StackTrace);
                        // Non-numeric parts, or out-of-range parts such as month 13 that make the
                        // DateTime constructor throw, both give DateTime.MinValue.
                        tokenSetting.LastUpdateTime = DateTime.MinValue;
                    }
                }
                
                LogUtil.Reg("   Latitude: {0}", tokenSetting.Latitude);
                LogUtil.Reg("   Longitude: {0}", tokenSetting.Longitude);
                LogUtil.Reg("   IsMyLocation: {0}", tokenSetting.IsMyLocation);
                LogUtil.Reg("   CityCode: {0}", tokenSetting.CityCode);
                LogUtil.Reg("   CityName: {0}", tokenSetting.CityName);
                LogUtil.Reg("   IsCelsius: {0}", tokenSetting.IsCelsius);
                LogUtil.Reg("   Condition: {0}", tokenSetting.Condition);
                LogUtil.Reg("   Temperature: {0}", tokenSetting.Temperature);
                LogUtil.Reg("   TemperatureLow: {0}", tokenSetting.TemperatureLow);
                LogUtil.Reg("   TemperatureHigh: {0}", tokenSetting.TemperatureHigh);
                LogUtil.Reg("   LastUpdateTime: {0}", tokenSetting.LastUpdateTime);

                // Reached even when no registry values existed, so true means only that no
                // unexpected exception happened, not that any value was found.
                bSuccess = true;
            }
            catch (System.Exception e)
            {
                LogUtil.Error("LoadTokenSetting exception raised! exception: {0}, stacktrack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---LoadTokenSetting()");
            return bSuccess;
        }
        /// <summary>
        /// Writes only the condition, the three temperatures and the last update time; latitude,
        /// longitude, IsMyLocation, city code, city name and the scale are read by LoadTokenSetting
        /// but not written here. Writes happen one after another, so a failure partway leaves
        /// earlier values already stored and returns false.
        /// </summary>
        public static bool SaveTokenSetting(TokenSetting tokenSetting)
        {
            LogUtil.Reg("+++SaveTokenSetting()");

            bool bSuccess = false;
            try
            {
                // The same en-US culture as LoadTokenSetting, so the integer strings written here
                // parse back there.
                IFormatProvider iProvider = new CultureInfo("en-US");

                // save weather condition
                RegManager.GetInstance().Registry.RegistrySetDWORD(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_CONDITION,
                    (uint)tokenSetting.Condition);

                // save temperature
                RegManager.GetInstance().Registry.RegistrySetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_TEMPERATURE,
                    ((int)tokenSetting.Temperature).ToString(iProvider));
                // The low and high temperatures are cast to int before formatting, so a null value
                // throws InvalidOperationException, which the catch below logs before returning
                // false.
                RegManager.GetInstance().Registry.RegistrySetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_TEMPERATURE_LOW,
                    ((int)tokenSetting.TemperatureLow).ToString(iProvider));
                RegManager.GetInstance().Registry.RegistrySetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_TEMPERATURE_HIGH,
                    ((int)tokenSetting.TemperatureHigh).ToString(iProvider));


                // save last update time
                RegManager.GetInstance().Registry.RegistrySetString(
                    BRARIBEXRegistry.E_HKEY.HKEY_LOCAL_MACHINE,
                    REG_SUBKEY_WEATHER_TOKEN,
                    REG_TOKEN_LAST_UPDATE_TIME,
                    string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}:{4}",
                    tokenSetting.LastUpdateTime.Year,
                    tokenSetting.LastUpdateTime.Month,
                    tokenSetting.LastUpdateTime.Day,
                    tokenSetting.LastUpdateTime.Hour,
                    tokenSetting.LastUpdateTime.Minute));

                LogUtil.Reg("   Condition: {0}", tokenSetting.Condition);
                LogUtil.Reg("   Temperature: {0}", tokenSetting.Temperature);
                LogUtil.Reg("   TemperatureLow: {0}", tokenSetting.TemperatureLow);
                LogUtil.Reg("   TemperatureHigh: {0}", tokenSetting.TemperatureHigh);
                LogUtil.Reg("   LastUpdateTime: {0}", tokenSetting.LastUpdateTime);

                bSuccess = true;
            }
            catch (System.Exception e)
            {
                LogUtil.Error("SaveTokenSetting exception raised! exception: {0}, stacktrack: {1}", e, e.StackTrace);
            }

            LogUtil.Reg("---SaveTokenSetting()");
            return bSuccess;
        }

        /// <summary>
        /// Returns the fixed minimum interval in minutes, which is 10 as initialized above.
        /// </summary>
        public static uint GetMinUpdateIntervalInMinute()
        {
            return s_nMinUpdateIntervalInMinute;
        }
        #endregion

    }
}
