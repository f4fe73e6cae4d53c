/*
 * Keeps the user's list of cities with their weather, runs rounds of online weather updates over
 * that list, and searches a per-language city database read from resource assemblies. Init must
 * run first: it picks the language from the UI culture, loads the city dictionary, restores the
 * saved list, reconciles it with the stored token setting, and then wires up the downloader and
 * location callbacks. OnlineUpdate starts a round in which each ordinary city gets one download
 * task and the my-location entry waits for a location callback before it gets a weather task and a
 * name task, each recorded under its id in m_dicUpdateTask. All callbacks run under m_AccessLock
 * and count successes and failures. CheckDownloaderActed ends the round when those counts reach
 * the total, saving data and raising OnAllCityWeatherUpdateFinished, and OnDownloadTimeout ends it
 * after 60 seconds otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.IO;
using System.Windows;
using BRARIBEX.Log;
using System.Threading;
using System.Device.Location;
using BRARIBEX.LocationService;
using System.Globalization;
using System.Net.NetworkInformation;

namespace BRARIBEX.WeatherService
{
    /// <summary>
    /// Shared state lives in the instance fields declared further down, and every method that
    /// changes the city list or the round counters takes m_AccessLock. The getters and the search
    /// methods read without it.
    /// </summary>
    public class WeatherService : IWeatherService
    {
        #region singleton
        /// <summary>
        /// Guards only the creation of m_Instance. It is a different lock from m_AccessLock, which
        /// guards the instance's state.
        /// </summary>
        protected static object m_InstanceLock = new object();
        protected static WeatherService m_Instance = null;
        /// <summary>
        /// Two threads calling this at the same time still get one instance, because the null test
        /// and the assignment happen inside the same lock. The instance is not initialised here;
        /// Init must be called on it once before any update or search.
        /// </summary>
        public static IWeatherService GetInstance()
        {
            lock (m_InstanceLock)
            {
                if (m_Instance == null)
                {
                    m_Instance = new WeatherService();
                }
            }
            return m_Instance;
        }
        #endregion

        #region event handler
        /// <summary>
        /// Every event is raised while m_AccessLock is held, on whichever thread reported the
        /// change (the caller, a downloader callback, a location callback or the timer). A handler
        /// that calls back into a locking method on the same thread re-enters the lock. A handler
        /// that waits on another thread doing so would block.
        /// </summary>
        public event Delegate_CityListRearranged OnCityListRearranged;
        public event Delegate_CityAdded OnCityAdded;
        public event Delegate_CityDeleted OnCityDeleted;
        public event Delegate_CityWeatherUpdated OnCityWeatherUpdated;
        public event Delegate_CityNameUpdated OnCityNameUpdated;
        public event Delegate_CityWeatherUpdateFailed OnCityWeatherUpdateFailed;
        public event Delegate_AllCityWeatherUpdateFinished OnAllCityWeatherUpdateFinished;
        #endregion
        
        /// <summary>
        /// Milliseconds. It is used as both the first delay and the period of the round timer, but
        /// the timer is disposed on its first tick, so a round lasts at most about 60 seconds.
        /// </summary>
        private const int UPDATE_TIMEOUT = 60000;

        /// <summary>
        /// Protected so that instances come only from GetInstance or a subclass.
        /// </summary>
        protected WeatherService()
        {
        }

        /// <summary>
        /// The order matters. The language must be known before the database loads, because it
        /// picks the resource assembly. The city dictionary must exist before LoadSetting resolves
        /// saved cities against it. The city list must exist before SyncTokenSetting searches it
        /// for tokenCityCode. The downloader and location service are created last, so OnlineUpdate
        /// or UpdateAPI called before Init would find them null.
        /// </summary>
        public void Init(string tokenCityCode)
        {
            // Sets m_CurrentLanguage and m_nQueryLanguageId, which every later load and the
            // my-location name download read.
            QueryCurrentLanguage();
            // Fills m_AllCityDic from the cache or the binary resource. On failure it leaves an
            // empty or partly filled dictionary, and LoadSetting then falls back to the saved city
            // data.
            LoadBinaryCityDatabase();
            // Builds m_CityWeatherList from the saved user list and saved weather, or from the
            // default list.
            LoadSetting();
            // May overwrite the first forecast and the update times of the token's city, or write
            // the app's values back into the token setting.
            SyncTokenSetting(tokenCityCode);
            // Downloader results come back through OnDownloaderFinished and OnDownloaderFailed,
            // which match them to m_dicUpdateTask by task id.
            m_WeatherDownloader = new WeatherDownloader();
            m_WeatherDownloader.OnDownloadFinished += new WeatherDownloader.Delegate_DownloadFinished(OnDownloaderFinished);
            m_WeatherDownloader.OnDownloadFailed += new WeatherDownloader.Delegate_DownloadFailed(OnDownloaderFailed);
            // Each of the four location callbacks drives the my-location entry of a running round.
            // Each one ignores the call when no round is in progress.
            myLocation = new LocationService.LocationService();
            myLocation.OnServiceDisabled += new LocationService.LocationService.ServiceDisabled(OnServiceDisabled);
            myLocation.OnStatusReady += new LocationService.LocationService.StatusReady(OnStatusReady);
            myLocation.OnGeoPositionWatchTimeout += new LocationService.LocationService.GeoPositionWatchTimeout(OnGeoPositionWatchTimeout);
            myLocation.OnServiceNotAllowed += new LocationService.LocationService.ServiceNotAllowed(OnServiceNotAllowed);

            SettingManager.Init();
        }

        /// <summary>
        /// Ends the location wait for the my-location entry when the service reports itself
        /// disabled. Only the first entry of type MyLocation is handled, because of the break.
        /// </summary>
        public void OnServiceDisabled()
        {
            lock (m_AccessLock)
            {
                try
                {
                    // A location report that arrives outside a round is only logged, so a late
                    // callback after a timeout cannot start downloads.
                    if (m_bIsUpdating)
                    {
                        LogUtil.Reg("service is disabled, current thread: 0x{0}", Thread.CurrentThread.ManagedThreadId.ToString("x"));

                        // update my location weather by old values
                        CityWeather myLocationWeather = null;
                        foreach (CityWeather cw in m_CityWeatherList)
                        {
                            if (CityType.MyLocation == cw.City.Type)
                            {
                                myLocationWeather = cw;
                                // Both coordinates at zero are read as "never located". Only then
                                // is the entry failed. Any stored position, even a stale one, is
                                // reused to download weather instead.
                                if (0 == myLocationWeather.City.Longitude && 0 == myLocationWeather.City.Latitude)
                                {
                                    myLocationWeather.OnUpdateGeoPositionFail();
                                    // report failed if has no geo position
                                    if (OnCityWeatherUpdateFailed != null)
                                    {
                                        OnCityWeatherUpdateFailed(myLocationWeather, myLocationWeather.LastUpdateError.Value);
                                    }
                                    // Counts two failures because OnlineUpdate counted this entry
                                    // twice in the total, once for its weather task and once for
                                    // its name task. With one my-location entry and three other
                                    // cities the total is 5. After this step, three more results
                                    // end the round.
                                    m_nUpdateFailCount+=2;
                                    // Needed because no downloader callback will follow for this
                                    // entry. If it was the last outstanding work, the round must
                                    // end here.
                                    CheckDownloaderActed();
                                }
                                else
                                {
                                    LogUtil.Reg("use old geo position to download weather");
                                    // Issues both the weather task and the name task for the
                                    // entry. Their callbacks add to the counts like any other
                                    // download.
                                    DownloadCityWeather(myLocationWeather);
                                }
                                // Stops at the first my-location entry. Any further one in the
                                // list gets no location handling from this callback.
                                break;
                            }
                        }
                    }
                    else
                    {
                        LogUtil.Error("error! service is disabled when it is not updating!?");
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.OnServiceDisabled() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Called when the location service has a position. The position is copied into the first
        /// my-location entry, and then its weather and name downloads start.
        /// </summary>
        public void OnStatusReady()
        {
            lock (m_AccessLock)
            {
                try
                {
                    if (m_bIsUpdating)
                    {
                        LogUtil.Reg("status ready, current thread: 0x{0}", Thread.CurrentThread.ManagedThreadId.ToString("x"));

                        // update geo position for my location
                        CityWeather myLocationWeather = null;
                        foreach (CityWeather cw in m_CityWeatherList)
                        {
                            if (CityType.MyLocation == cw.City.Type)
                            {
                                myLocationWeather = cw;
                                // The position read from myLocation becomes the entry's
                                // coordinates before DownloadCityWeather hands the entry to the
                                // downloader.
                                myLocationWeather.OnUpdateGeoPositionSuccess(myLocation.Longitude, myLocation.Latitude);
                                DownloadCityWeather(myLocationWeather);
                                break;
                            }
                        }
                    }
                    else
                    {
                        LogUtil.Error("error! geo position watch ready when it is not updating!?");
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.OnStatusReady() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Same handling as OnServiceDisabled, for a position watch that gave no position in time.
        /// A stored position is reused, and with none the entry is failed and counted twice.
        /// </summary>
        public void OnGeoPositionWatchTimeout()
        {
            lock (m_AccessLock)
            {
                try
                {
                    if (m_bIsUpdating)
                    {
                        LogUtil.Reg("geo position watch timeout, current thread: 0x{0}", Thread.CurrentThread.ManagedThreadId.ToString("x"));

                        // update my location weather by old values
                        CityWeather myLocationWeather = null;
                        foreach (CityWeather cw in m_CityWeatherList)
                        {
                            if (CityType.MyLocation == cw.City.Type)
                            {
                                myLocationWeather = cw;
                                if (0 == myLocationWeather.City.Longitude && 0 == myLocationWeather.City.Latitude)
                                {
                                    myLocationWeather.OnUpdateGeoPositionFail();
                                    // report failed if has no geo position
                                    if (OnCityWeatherUpdateFailed != null)
                                    {
                                        OnCityWeatherUpdateFailed(myLocationWeather, myLocationWeather.LastUpdateError.Value);
                                    }
                                    m_nUpdateFailCount += 2;
                                    CheckDownloaderActed();
                                }
                                else
                                {
                                    LogUtil.Reg("use old geo position to download weather");
                                    DownloadCityWeather(myLocationWeather);
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        LogUtil.Error("error! geo position watch timeout when it is not updating!?");
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.OnGeoPositionWatchTimeout() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Same handling as OnServiceDisabled, for the case where using location is not allowed.
        /// OnlineUpdate reaches this through StartLocationService_NotAllowed when the caller passes
        /// false.
        /// </summary>
        public void OnServiceNotAllowed()
        {
            lock (m_AccessLock)
            {
                try
                {
                    if (m_bIsUpdating)
                    {
                        LogUtil.Reg("service is not allowed, current thread: 0x{0}", Thread.CurrentThread.ManagedThreadId.ToString("x"));

                        // update my location weather by old values
                        CityWeather myLocationWeather = null;
                        foreach (CityWeather cw in m_CityWeatherList)
                        {
                            if (CityType.MyLocation == cw.City.Type)
                            {
                                myLocationWeather = cw;
                                if (0 == myLocationWeather.City.Longitude && 0 == myLocationWeather.City.Latitude)
                                {
                                    myLocationWeather.OnUpdateGeoPositionFail();
                                    // report failed if has no geo position
                                    if (OnCityWeatherUpdateFailed != null)
                                    {
                                        OnCityWeatherUpdateFailed(myLocationWeather, myLocationWeather.LastUpdateError.Value);
                                    }
                                    m_nUpdateFailCount += 2;
                                    CheckDownloaderActed();
                                }
                                else
                                {
                                    LogUtil.Reg("use old geo position to download weather");
                                    DownloadCityWeather(myLocationWeather);
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        LogUtil.Error("error! service is not allowed when it is not updating!?");
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.OnServiceNotAllowed() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns the live list object without a copy or a lock. RearrangeCityList replaces
        /// m_CityWeatherList with a new list, so a reference taken before a rearrange keeps showing
        /// the old order.
        /// </summary>
        public ICollection<CityWeather> GetCityWeatherList()
        {
            return m_CityWeatherList;
        }

        /// <summary>
        /// An index outside 0..Count-1 returns null instead of throwing. ElementAt walks the linked
        /// list from the head, so the cost grows with the index.
        /// </summary>
        public CityWeather GetCityWeather(int index)
        {
            CityWeather cityWeatherToReturn = null;
            if (index >= 0 && index < m_CityWeatherList.Count)
            {
                cityWeatherToReturn = m_CityWeatherList.ElementAt(index);
            }
            return cityWeatherToReturn;
        }

        /// <summary>
        /// Returns the first entry whose CityCode equals cityCode, or null when none matches.
        /// </summary>
        public CityWeather GetCityWeather(string cityCode)
        {
            foreach (CityWeather cw in m_CityWeatherList)
            {
                if (cw.City.CityCode == cityCode)
                {
                    return cw;
                }
            }
            return null;
        }

        /// <summary>
        /// Same bounds rule as GetCityWeather(int): an out-of-range index gives null.
        /// </summary>
        public CityInfo GetCityInfo(int index)
        {
            CityInfo cityToReturn = null;
            if (index >= 0 && index < m_CityWeatherList.Count)
            {
                cityToReturn = m_CityWeatherList.ElementAt(index).City;
            }
            return cityToReturn;
        }

        public int GetCityCount()
        {
            return m_CityWeatherList.Count;
        }

        /// <summary>
        /// Trimming and lowering let keywords that differ only in surrounding spaces or case hit
        /// the same index bucket and the same cached result. For example, "  Par " becomes "par".
        /// </summary>
        string NormalizeFilter(string _szFilter)
        {
            // remove surrounding spaces, then transform it to lower case
            return _szFilter.Trim().ToLower();
        }

        /// <summary>
        /// Must run before SearchCity. m_AllCityIndex stays unset until LoadBinaryCityIndex runs,
        /// and a search without it raises inside the try and returns null. It relies on
        /// m_AllCityDic, which Init loads, to turn index codes into CityInfo objects.
        /// </summary>
        public void PrepareSearch()
        {
            LoadBinaryCityIndex();
        }

        /// <summary>
        /// Finds cities whose search names start with the keyword. It narrows from the index bucket
        /// of the keyword's first character, or from the previous result when the previous keyword
        /// is a prefix of the new one. It returns an empty list for an empty keyword or an unknown
        /// first character, and null if an exception is raised.
        /// </summary>
        public IEnumerable<CityInfo> SearchCity(string _szKeyWord)
        {
            try
            {
                LinkedList<CityInfo> CityResult = new LinkedList<CityInfo>();

                if (string.IsNullOrEmpty(_szKeyWord))
                {
                    return CityResult;
                }

                // A keyword made only of spaces is not caught by the first check but becomes empty
                // here, so it also returns an empty list.
                string szNorFilter = NormalizeFilter(_szKeyWord);
                if (string.IsNullOrEmpty(szNorFilter))
                {
                    return CityResult;
                }

                // The bucket is looked up by the lowered first character, so cities are found only
                // if the index stores them under that same character.
                char c1 = szNorFilter[0];
                LinkedList<CityInfo> full_list;
                if (!m_AllCityIndex.TryGetValue(c1, out full_list))
                {
                    return CityResult;
                }

                // A one-character keyword returns the bucket itself, not a copy, and records it as
                // the last result so a longer keyword can narrow from it.
                if (szNorFilter.Length == 1)
                {
                    m_LastSearchResult = full_list;
                    m_LastSearchKeyword = szNorFilter;
                    return full_list;
                }

                LinkedList<CityInfo> search_list;
                // Reuses the previous result when the old keyword is a prefix of the new one,
                // because any city matching the longer keyword also matched the shorter one. After
                // "pa", a search for "par" scans only the cities found for "pa". After "pa", a
                // search for "lo" scans the whole "l" bucket.
                if (m_LastSearchKeyword != null &&
                    m_LastSearchKeyword.Length <= szNorFilter.Length &&
                    string.Compare(m_LastSearchKeyword, 0, szNorFilter, 0, m_LastSearchKeyword.Length) == 0)
                {
                    search_list = m_LastSearchResult;
                }
                else
                {
                    search_list = full_list;
                }

                // A city is kept when the keyword is a prefix of its city search name. Otherwise
                // the English city name, country name, English country name and state name are
                // tried in that order. The first hit adds the city once, so a city matching
                // several names is not listed twice.
                foreach (CityInfo info in search_list)
                {
                    // Comparing only the keyword's length of characters makes this a prefix test.
                    // "par" matches "paris" because the first three characters agree. A search
                    // name shorter than the keyword never matches.
                    if (string.Compare(szNorFilter, 0, info.CityNameSearch, 0, szNorFilter.Length) == 0)
                    {
                        CityResult.AddLast(info);
                    }
                    else if (!string.IsNullOrEmpty(info.CityNameSearchEng) &&
                          string.Compare(szNorFilter, 0, info.CityNameSearchEng, 0, szNorFilter.Length) == 0)
                    {
                        CityResult.AddLast(info);
                    }
                    else if (!string.IsNullOrEmpty(info.CountryNameSearch) &&
                         string.Compare(szNorFilter, 0, info.CountryNameSearch, 0, szNorFilter.Length) == 0)
                    {
                        CityResult.AddLast(info);
                    }
                    else if (!string.IsNullOrEmpty(info.CountryNameSearchEng) &&
                         string.Compare(szNorFilter, 0, info.CountryNameSearchEng, 0, szNorFilter.Length) == 0)
                    {
                        CityResult.AddLast(info);
                    }
                    else if (!string.IsNullOrEmpty(info.StateNameSearch) &&
                         string.Compare(szNorFilter, 0, info.StateNameSearch, 0, szNorFilter.Length) == 0)
                    {
                        CityResult.AddLast(info);
                    }
                }

                // An empty result does not replace the cache. After "pa" and then "pax" with no
                // hits, a search for "paxy" still narrows from the "pa" result.
                if (CityResult.Count > 0)
                {
                    m_LastSearchResult = CityResult;
                    m_LastSearchKeyword = szNorFilter;
                }

                return CityResult;
            }
            catch (Exception exception)
            {
                LogUtil.Error(" WeatherService.SearchCity() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                // Callers must handle null here, unlike the empty list returned for a keyword that
                // finds nothing.
                return null;
            }
        }

        /// <summary>
        /// Looks up a city in the full database by exact code. A null or empty code, an unknown
        /// code, and any exception all give null.
        /// </summary>
        public CityInfo QueryCity(string _cityCode)
        {
            try
            {
                CityInfo cityInfoToReturn = null;
                if (!string.IsNullOrEmpty(_cityCode))
                {
                    if (m_AllCityDic.TryGetValue(_cityCode, out cityInfoToReturn))
                    {
                        return cityInfoToReturn;
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Error(" WeatherService.QueryCity({0}) exception raised: {1}, stacktrace: {2}",
                    _cityCode,
                    exception.Message, 
                    exception.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Appends the city at the end of the user's list with no weather yet, saves the list at
        /// once, and then raises OnCityAdded with the city's code. A null city is ignored and
        /// raises nothing.
        /// </summary>
        public void AddCity(CityInfo _city)
        {
            string cityCode;
            lock (m_AccessLock)
            {
                try
                {
                    if (_city != null)
                    {
                        cityCode = _city.CityCode;
                        // The new CityWeather has no data until the next OnlineUpdate round
                        // downloads it.
                        m_CityWeatherList.AddLast(new CityWeather(_city));
                        SaveUserCityList();
                        if (OnCityAdded != null)
                        {
                            OnCityAdded(cityCode);
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.AddCity() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Removes the entry at index, saves the list, and raises OnCityDeleted with its code. An
        /// out-of-range index does nothing.
        /// </summary>
        public void DeleteCity(int index)
        {
            CityWeather _cityWeather;
            string cityCode;
            lock (m_AccessLock)
            {
                try
                {
                    if (index >= 0 && index < m_CityWeatherList.Count)
                    {
                        _cityWeather = m_CityWeatherList.ElementAt(index);
                        cityCode = _cityWeather.City.CityCode;
                        m_CityWeatherList.Remove(_cityWeather);
                        SaveUserCityList();
                        if (OnCityDeleted != null)
                        {
                            OnCityDeleted(cityCode);
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.DeleteCity() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Deletes several entries in one pass, raises OnCityDeleted for each one, and saves the
        /// list once at the end.
        /// </summary>
        public void DeleteCityList(int[] _cityIndexList)
        {
            int index, i;
            CityWeather _cityWeather;
            string cityCode;
            lock (m_AccessLock)
            {
                try
                {
                    if( null != _cityIndexList && 0 < _cityIndexList.Length )
                    {
                        index = 0;
                        for( i = 0; i < _cityIndexList.Length; i ++ )
                        {
                            // Each earlier removal shifts later entries left by one, so the i-th
                            // index is lowered by i. With A,B,C,D and {1,3}, the first step
                            // removes B, leaving A,C,D. The second uses 3-1=2 and removes D,
                            // leaving A,C. This lands on the intended entries only when the
                            // indices are given in ascending order without repeats.
                            index = _cityIndexList[i] - i;
                            if (index >= 0 && index < m_CityWeatherList.Count)
                            {
                                _cityWeather = m_CityWeatherList.ElementAt(index);
                                cityCode = _cityWeather.City.CityCode;
                                m_CityWeatherList.Remove(_cityWeather);
                                if (OnCityDeleted != null)
                                {
                                    OnCityDeleted(cityCode);
                                }
                            }
                        }
                        // Runs once after the loop, even when every index was out of range and
                        // nothing was removed.
                        SaveUserCityList();
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.DeleteCityList() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Builds a new order in which position k holds the entry that was at _cityIndexList[k].
        /// With A,B,C and {2,0,1} the list becomes C,A,B. The new list is saved and
        /// OnCityListRearranged is raised.
        /// </summary>
        public void RearrangeCityList(int[] _cityIndexList)
        {
            bool isOriginalCityList;
            LinkedList<CityWeather> newList;
            CityWeather tempCityWeather;
            lock (m_AccessLock)
            {
                try
                {
                    if (null != _cityIndexList && 0 < _cityIndexList.Length)
                    {
                        isOriginalCityList = true; // is _cityIndexList the original city list(in original order)?
                        newList = new LinkedList<CityWeather>();
                        foreach (int i in _cityIndexList)
                        {
                            // Any index outside the current list abandons the whole rearrangement.
                            // The list stays as it was and no event is raised.
                            if (i >= 0 && i < m_CityWeatherList.Count)
                            {
                                tempCityWeather = m_CityWeatherList.ElementAt(i);
                                newList.AddLast(tempCityWeather);
                            }
                            else
                            {
                                isOriginalCityList = false;
                                break;
                            }
                        }

                        if (isOriginalCityList)
                        {
                            // The field is replaced, not reordered in place, so the CityWeather
                            // objects themselves are kept and only their order changes.
                            m_CityWeatherList = newList;
                            SaveUserCityList();
                            if (OnCityListRearranged != null)
                            {
                                OnCityListRearranged();
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.RearrangeCityList() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Guards the city list, the round counters, the task map and the save flags. It is taken
        /// by the public mutators, by every callback and by the timer.
        /// </summary>
        private object m_AccessLock = new object();
        private LinkedList<CityWeather> m_CityWeatherList = new LinkedList<CityWeather>();
        /// <summary>
        /// Maps each task id issued in the current round to the kind of work it does. It is cleared
        /// when a round ends, so a callback for an id that is no longer present is treated as
        /// overdue and ignored.
        /// </summary>
        private Dictionary<uint, UpdateTask> m_dicUpdateTask = new Dictionary<uint, UpdateTask>();
        /// <summary>
        /// Set by each successful download and cleared by SaveCityWeather. It decides whether the
        /// end of a round or CheckIfNeedToSaveData writes anything.
        /// </summary>
        private bool m_bNeedToSaveCityWeather = false;
        
        // update weather
        private LanguageID m_CurrentLanguage;
        /// <summary>
        /// Passed to DownloadCityName when the my-location name is fetched. It is set with the
        /// language in QueryCurrentLanguage.
        /// </summary>
        private uint m_nQueryLanguageId;
        private Dictionary<string, CityInfo> m_AllCityDic;
        /// <summary>
        /// Buckets of cities keyed by a first character. It is filled only by PrepareSearch and
        /// read by SearchCity.
        /// </summary>
        private Dictionary<char, LinkedList<CityInfo>> m_AllCityIndex;
        private bool m_AllCityDicLoaded = false;
        private bool m_AllCityIndexLoaded = false;

        /// <summary>
        /// The previous non-empty search result and its keyword. SearchCity narrows from these when
        /// the new keyword extends the old one.
        /// </summary>
        private LinkedList<CityInfo> m_LastSearchResult = null;
        private string m_LastSearchKeyword = null;

        private WeatherDownloader m_WeatherDownloader = null;
        /// <summary>
        /// Set when LoadSetting had to fall back to the default list. It is written only together
        /// with a pending weather save, or by any direct SaveUserCityList call.
        /// </summary>
        private bool m_bNeedToSaveUserCityList = false;
        /// <summary>
        /// True from the start of a round until CheckDownloaderActed, the timeout or the no-network
        /// delay thread ends it. While it is set, OnlineUpdate skips new requests.
        /// </summary>
        private bool m_bIsUpdating = false;
        /// <summary>
        /// Total, successes and failures of the current round. The round ends when successes plus
        /// failures equal the total.
        /// </summary>
        private int m_nUpdateTotalCount = 0;
        private int m_nUpdateSuccessCount = 0;
        private int m_nUpdateFailCount = 0;
        /// <summary>
        /// Never reset, so ids keep increasing across rounds. A late callback from an earlier round
        /// therefore cannot match an id from the current one.
        /// </summary>
        private uint m_nUpdateTaskId = 0;
        private Timer m_UpdateTimeoutTimer = null;
        /// <summary>
        /// Set by any failed download that reports a connection error. CheckDownloaderActed uses it
        /// to tell connection failures apart from other errors.
        /// </summary>
        private bool m_bConnectionError = false;

        /// <summary>
        /// Copied from OnlineUpdate's argument. It decides whether the location service is really
        /// started and whether the my-location name is really downloaded.
        /// </summary>
        private bool m_bAllowUseLocation = false;
        private LocationService.LocationService myLocation = null;

        /// <summary>
        /// Starts one update round unless one is already running. It takes its counts and task ids
        /// under m_AccessLock, so callbacks arriving on other threads wait until the round's
        /// counters and timer are set.
        /// </summary>
        public void OnlineUpdate(bool bAllowUseLocation)
        {
            bool bNetworkAvailable;
            Thread delay_thread;
            ThreadStart delay_ThreadStart = null;

            lock (m_AccessLock)
            {
                try
                {
                    if (!m_bIsUpdating)
                    {
                        // Checked first so that, with no network, no task is issued. The round
                        // then ends through the delayed thread below with a no-connection result.
                        bNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
                        if (bNetworkAvailable)
                        {
                            m_bAllowUseLocation = bAllowUseLocation;

                            // Drops ids of any earlier round so their late results are logged as
                            // overdue instead of being counted here.
                            m_dicUpdateTask.Clear();
                            foreach (CityWeather cityWeather in m_CityWeatherList)
                            {
                                // The my-location entry is not downloaded yet. Its downloads start
                                // later from OnStatusReady, or from one of the failure callbacks,
                                // once the location service answers.
                                if (CityType.MyLocation == cityWeather.City.Type)
                                {
                                    cityWeather.BeginUpdateGeoPosition();
                                    if (m_bAllowUseLocation)
                                    {
                                        myLocation.StartLocationService(GeoPositionAccuracy.Default);
                                    }
                                    else
                                    {
                                        myLocation.StartLocationService_NotAllowed();
                                    }
                                }
                                else
                                {
                                    // Every other city gets one download task at once.
                                    // DownloadCityWeather may satisfy it without a network request
                                    // if the city was updated recently.
                                    DownloadCityWeather(cityWeather);
                                }
                            }
                            m_bIsUpdating = true;
                            // The total is the list size plus one for each my-location entry,
                            // because that entry issues two tasks per round, one for its weather
                            // and one for its name (see DownloadCityWeather), while every other
                            // city issues one. With one my-location city and three others, the
                            // total is 5; with no my-location city it is the list size.
                            m_nUpdateTotalCount = m_CityWeatherList.Count + m_CityWeatherList.Count(c => CityType.MyLocation == c.City.Type); // one citu weather is downloaded two times, cityname and weather info
                            m_nUpdateSuccessCount = 0;
                            m_nUpdateFailCount = 0;
                            // Created before the empty-list check. If the list is empty,
                            // CheckDownloaderActed disposes the timer straight away.
                            m_UpdateTimeoutTimer = new Timer(OnDownloadTimeout, null, UPDATE_TIMEOUT, UPDATE_TIMEOUT);
                            m_bConnectionError = false;
                            // An empty list issues no task, so its round ends here.
                            if (0 == m_nUpdateTotalCount)
                            {
                                CheckDownloaderActed();
                            }
                        }
                        else
                        {
                            LogUtil.Reg("network is not avaiiable");
                            // Marked as updating so that repeated calls during the one-second
                            // delay are skipped, not queued.
                            m_bIsUpdating = true;
                            if (delay_ThreadStart == null)
                            {
                                delay_ThreadStart = delegate()
                                {
                                    // The result is delivered on a separate thread about one
                                    // second later, not from inside this call. The thread takes
                                    // the same lock before clearing the flag and raising the
                                    // event.
                                    Thread.Sleep(1000);
                                    lock (m_AccessLock)
                                    {
                                        m_bIsUpdating = false;
                                        if (OnAllCityWeatherUpdateFinished != null)
                                        {
                                            OnAllCityWeatherUpdateFinished(AllCityUpdateResult.ACUR_ERROR_NO_CONNECTION);
                                        }
                                    }
                                };
                            }
                            delay_thread = new Thread(delay_ThreadStart);
                            delay_thread.Start();
                        }
                    }
                    else
                    {
                        LogUtil.Reg("It is updating now, skip once.");
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.OnlineUpdate() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Writes the city dictionary and the search index to the per-language caches that the
        /// loaders try first. It takes no lock, and m_AllCityIndex is still unset unless
        /// PrepareSearch has run.
        /// </summary>
        public void SaveDatabaseCache()
        {
            // all city cache
            WeatherServiceSetting.SaveAllCityCache(m_CurrentLanguage, m_AllCityDic);

            // city index cache
            WeatherServiceSetting.SaveCityIndexCache(m_CurrentLanguage, m_AllCityIndex);
        }

        /// <summary>
        /// Writes weather only if an update changed it since the last save, with a pending city
        /// list.
        /// </summary>
        public void CheckIfNeedToSaveData()
        {
            // Uses the same lock as the rounds, so it cannot write while a callback is changing
            // weather data.
            lock (m_AccessLock)
            {
                if (m_bNeedToSaveCityWeather)
                {
                    if (m_bNeedToSaveUserCityList)
                    {
                        SaveUserCityList();
                    }
                    SaveCityWeather();
                }
            }
        }

        // remote update api
        public void UpdateAPI(string getWeatherByGeoLocation, string getWeatherByCityCode, string findCityName, string getWTBByGeoLocation)
        {
            // Forwards the four service addresses to the downloader under the lock, so a change
            // does not interleave with a round's task issuing. It needs Init to have created the
            // downloader.
            lock (m_AccessLock)
            {
                m_WeatherDownloader.UpdateAPI(getWeatherByGeoLocation, getWeatherByCityCode, findCityName, getWTBByGeoLocation);
            }
        }

        /// <summary>
        /// Timer callback that ends a round still running after UPDATE_TIMEOUT. It saves whatever
        /// was downloaded, resets the counters and task map, and reports a time-out result.
        /// </summary>
        private void OnDownloadTimeout(object state)
        {
            lock (m_AccessLock)
            {
                try
                {
                    // dispose timer
                    if (null != m_UpdateTimeoutTimer)
                    {
                        // The timer is disposed on its first tick, so it reports at most one
                        // timeout per round. No wait here: this callback is the one a wait would
                        // wait for.
                        m_UpdateTimeoutTimer.Dispose();
                        m_UpdateTimeoutTimer = null;
                    }

                    // time out processing
                    if (m_bIsUpdating)
                    {
                        LogUtil.Reg("Download timeout, total : {0}, success : {1}, fail : {2}, current thread: 0x{3}",
                            m_nUpdateTotalCount, m_nUpdateSuccessCount, m_nUpdateFailCount, Thread.CurrentThread.ManagedThreadId.ToString("x"));
                        // Data downloaded before the timeout is kept. The same two-flag rule as in
                        // CheckDownloaderActed decides what is written.
                        if (m_bNeedToSaveCityWeather)
                        {
                            if (m_bNeedToSaveUserCityList)
                            {
                                SaveUserCityList();
                            }
                            SaveCityWeather();
                        }
                        m_bIsUpdating = false;
                        m_nUpdateTotalCount = 0;
                        m_nUpdateSuccessCount = 0;
                        m_nUpdateFailCount = 0;
                        // Clearing the task map makes results still in flight from this round
                        // arrive as overdue and be ignored.
                        m_dicUpdateTask.Clear();
                        m_bConnectionError = false;

                        if (OnAllCityWeatherUpdateFinished != null)
                        {
                            OnAllCityWeatherUpdateFinished(AllCityUpdateResult.ACUR_TIME_OUT);
                        }
                    }
                    else
                    {
                        LogUtil.Error("Error! download timeout when it is not updating!?");
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.OnDownloadTimeout() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Handles one successful download. Only ids of the current round count. The result is
        /// merged into the target entry, an event is raised when a city's data is complete or its
        /// name changed, and the round is checked for completion.
        /// </summary>
        private void OnDownloaderFinished(uint taskId, CityWeather cityWeatherTarget, CityWeather cityWeatherDownloaded)
        {
            UpdateTask task;

            lock (m_AccessLock)
            {
                try
                {
                    // An id missing from the map belongs to a round that has already ended, so its
                    // data is not applied.
                    if (m_dicUpdateTask.ContainsKey(taskId))
                    {
                        if (m_bIsUpdating)
                        {
                            task = m_dicUpdateTask[taskId];
                            LogUtil.Reg("download finished: task: {0}, city: {1}, current thread: 0x{2}", task, cityWeatherTarget.City.CityName, Thread.CurrentThread.ManagedThreadId.ToString("x"));
                            // Merges the downloaded data into the target according to the task
                            // kind. For my-location entries, the weather and the name arrive as
                            // two separate calls.
                            cityWeatherTarget.OnUpdateSuccess(task, cityWeatherDownloaded);
                            // OnCityWeatherUpdated fires only once all of the entry's pending
                            // downloads are done and the data actually changed. For a my-location
                            // entry, this is after both of its tasks.
                            if (cityWeatherTarget.IsDownloadComplete())
                            {
                                if (cityWeatherTarget.IsDataUpdated() && OnCityWeatherUpdated != null)
                                {
                                    OnCityWeatherUpdated(cityWeatherTarget);
                                }
                            }
                            else if (UpdateTask.UT_UPDATE_MYLOCATION_NAME == task && 
                                    DownloadStatus.DS_SUCCESS == cityWeatherTarget.LocationNameDownloadStatus &&
                                    cityWeatherTarget.IsLocationNameUpdated &&
                                    OnCityNameUpdated != null)
                            {
                                // Lets the view show a my-location name as soon as the name task
                                // succeeds, while the weather task is still pending.
                                OnCityNameUpdated(cityWeatherTarget);                                     
                            }
                            // Counts the task even when no event was raised, because the total
                            // counts tasks, not cities.
                            m_nUpdateSuccessCount++;
                            m_bNeedToSaveCityWeather = true;
                            CheckDownloaderActed();
                        }
                        else
                        {
                            LogUtil.Error("error! downloadfinished when it is not updating!?");
                        }
                    }
                    else
                    {
                        LogUtil.Reg("Download finished, overdue download");
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.OnDownloadFinished() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Handles one failed download. It records a connection error, marks the entry's task
        /// failed, raises OnCityWeatherUpdateFailed once the entry has nothing pending, and counts
        /// the failure.
        /// </summary>
        private void OnDownloaderFailed(uint taskId, CityWeather cityWeatherTarget, WeatherDownloader.WeatherDownloaderError error)
        {
            UpdateTask task;

            lock (m_AccessLock)
            {
                try
                {
                    if (m_dicUpdateTask.ContainsKey(taskId))
                    {
                        // A null target is only logged and not counted, so a round holding such a
                        // result can end only through the timeout.
                        if (null != cityWeatherTarget)
                        {
                            if (m_bIsUpdating)
                            {
                                task = m_dicUpdateTask[taskId];
                                LogUtil.Error("download failed: task: {0}, city: {1}, current thread: 0x{2}", task, cityWeatherTarget.City.CityName, Thread.CurrentThread.ManagedThreadId.ToString("x"));
                                // Other error kinds leave the flag alone, so a round with failures
                                // but no connection error ends as ACUR_ERROR.
                                if (WeatherDownloader.WeatherDownloaderError.WDE_CONNECTION_ERROR == error)
                                {
                                    m_bConnectionError = true;
                                }
                                cityWeatherTarget.OnUpdateFail(task);
                                // For a my-location entry, the failure event waits until both of
                                // its tasks have reported.
                                if (OnCityWeatherUpdateFailed != null && cityWeatherTarget.IsDownloadComplete())
                                {
                                    OnCityWeatherUpdateFailed(cityWeatherTarget, cityWeatherTarget.LastUpdateError.Value);
                                }
                                m_nUpdateFailCount++;
                                CheckDownloaderActed();
                            }
                            else
                            {
                                LogUtil.Error("Error! downloadfailed when it is not updating!?");
                            }
                        }
                        else
                        {
                            LogUtil.Error("Error! downloadfailed null city!?");
                        }
                    }
                    else
                    {
                        LogUtil.Reg("Download failed, overdue download");
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Error(" WeatherService.OnDownloadFailed() exception raised: {0}, stacktrace: {1}", exception.Message, exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Ends the round when every task has reported, so the sum of successes and failures equals
        /// the total. Callers hold m_AccessLock. A geo failure counts 2 toward the sum, matching
        /// how OnlineUpdate counted that entry.
        /// </summary>
        private void CheckDownloaderActed()
        {
            int updateFinishCount = m_nUpdateSuccessCount + m_nUpdateFailCount;
            // With a total of 5, four results leave the round open and the fifth closes it.
            if (updateFinishCount == m_nUpdateTotalCount)
            {
                AllCityUpdateResult updateResult;
                bool bNetworkAvailable;

                LogUtil.Reg("CheckDownloaderActed() total : {0}, success : {1}, fail : {2}, connection error : {3}", m_nUpdateTotalCount, m_nUpdateSuccessCount, m_nUpdateFailCount, m_bConnectionError);
                // Writes weather only when at least one download succeeded in this round. The user
                // list is written alongside it only when it is pending.
                if (m_bNeedToSaveCityWeather)
                {
                    if (m_bNeedToSaveUserCityList)
                    {
                        SaveUserCityList();
                    }
                    SaveCityWeather();
                }
                // Only a round where every task succeeded is a success. With 4 of 5 succeeding,
                // the result depends on the connection flag.
                if (m_nUpdateSuccessCount == m_nUpdateTotalCount)
                {
                    updateResult = AllCityUpdateResult.ACUR_SUCCESS;
                }
                else if (m_bConnectionError)
                {
                    // The network is checked again to separate "no network at all" from "network
                    // present but requests failed". With a connection error and the network up,
                    // the result is ACUR_ERROR_CONNECTION_FAILED.
                    bNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
                    LogUtil.Reg("networkAvailable : {0}", bNetworkAvailable);
                    if (!bNetworkAvailable)
                    {
                        updateResult = AllCityUpdateResult.ACUR_ERROR_NO_CONNECTION;
                    }
                    else
                    {
                        updateResult = AllCityUpdateResult.ACUR_ERROR_CONNECTION_FAILED;
                    }
                }
                else
                {
                    updateResult = AllCityUpdateResult.ACUR_ERROR;
                }
                // The state is reset before the event is raised, so a handler that calls
                // OnlineUpdate starts a new round instead of being skipped.
                m_bIsUpdating = false;
                m_nUpdateTotalCount = 0;
                m_nUpdateSuccessCount = 0;
                m_nUpdateFailCount = 0;
                m_dicUpdateTask.Clear();
                // The timeout timer is disposed here so that it cannot report a timeout for a
                // round that has already ended. No wait here: a tick already waiting for this lock
                // would never end; it finds the round over and reports nothing.
                if (null != m_UpdateTimeoutTimer)
                {
                    m_UpdateTimeoutTimer.Dispose();
                    m_UpdateTimeoutTimer = null;
                }
                m_bConnectionError = false;
                if (OnAllCityWeatherUpdateFinished != null)
                {
                    OnAllCityWeatherUpdateFinished(updateResult);
                }
            }
            else if (updateFinishCount < m_nUpdateTotalCount)
            {
                // wait for another downloader finish
            }
            else
            {
                // More results than the total are only logged. The round is neither ended nor
                // reset here.
                LogUtil.Error("CheckDownloaderActed() updated count > total count?!");
            }
        }

        /// <summary>
        /// Issues the download tasks for one entry and records each id with its kind before handing
        /// it to the downloader. A my-location entry uses two ids, for weather then name, and every
        /// other city uses one.
        /// </summary>
        private void DownloadCityWeather(CityWeather cityWeather)
        {
            if (cityWeather.City.Type == CityType.MyLocation)
            {
                cityWeather.BeginDownload();
                // The id is recorded before the downloader is called, so a result reported right
                // away still finds its id in the map.
                m_dicUpdateTask.Add(m_nUpdateTaskId, UpdateTask.UT_UPDATE_MYLOCATION_WEATHER);
                m_WeatherDownloader.DownloadCityWeather(m_nUpdateTaskId, cityWeather);
                m_nUpdateTaskId++;

                m_dicUpdateTask.Add(m_nUpdateTaskId, UpdateTask.UT_UPDATE_MYLOCATION_NAME);
                // When location use is not allowed, the fake name download still produces a result
                // for this id, keeping the round's count of expected results intact.
                if (m_bAllowUseLocation)
                {
                    m_WeatherDownloader.DownloadCityName(m_nUpdateTaskId, cityWeather, m_nQueryLanguageId);
                }
                else
                {
                    m_WeatherDownloader.DownloadCityName_Fake(m_nUpdateTaskId, cityWeather);
                }
                m_nUpdateTaskId++;
            }
            else
            {
                cityWeather.BeginDownload();
                m_dicUpdateTask.Add(m_nUpdateTaskId, UpdateTask.UT_UPDATE_CITY_WEATHER);

                DateTime curTime = System.DateTime.Now;
                // Uses the fake downloader when the last real update is in the past and more
                // recent than the minimum interval. With an interval of 30 minutes, an update 10
                // minutes ago takes the fake path and one 45 minutes ago downloads again. A
                // timestamp in the future fails the first test and always downloads.
                if ((cityWeather.RealLastUpdateTime < curTime) && ((curTime - cityWeather.RealLastUpdateTime).TotalMinutes < WeatherServiceSetting.GetMinUpdateIntervalInMinute()))
                {
                    // use fake downloader to improve performance
                    m_WeatherDownloader.DownloadCityWeather_Fake(m_nUpdateTaskId, cityWeather);
                }
                else
                {
                    m_WeatherDownloader.DownloadCityWeather(m_nUpdateTaskId, cityWeather);
                }
                m_nUpdateTaskId++;
            }
        }

        /// <summary>
        /// Rebuilds m_CityWeatherList from storage. It tries the saved user list, and the saved
        /// weather only when that list loaded. For each saved city it prefers the matching saved
        /// weather and the current dictionary entry. Without a saved list it uses the default list
        /// and marks it for saving.
        /// </summary>
        private void LoadSetting()
        {
            DateTime startTime = System.DateTime.Now;

            try
            {
                CityInfo[] _userCityArray = null;
                CityWeather[] _cityWeatherArray = null;

                // Saved weather is read only when the saved list exists. Otherwise the default
                // cities start with empty weather.
                if (WeatherServiceSetting.LoadUserCityList(out _userCityArray))
                {
                    if (WeatherServiceSetting.LoadCityWeather(out _cityWeatherArray))
                    {
                    }
                }
                else
                {
                    // The default list is not written here. It is saved later, together with the
                    // first weather save, or by any list change.
                    _userCityArray = WeatherServiceSetting.GetDefaultUserCityList();
                    m_bNeedToSaveUserCityList = true;
                }

                CityWeather cw = null;
                CityInfo cityFromDB = null;

                foreach (CityInfo info in _userCityArray)
                {
                    cw = null;
                    cityFromDB = null;

                    if (_cityWeatherArray != null)
                    {
                        foreach (CityWeather weather in _cityWeatherArray)
                        {
                            // Saved weather is matched to the list by city code. The order of the
                            // weather array does not matter.
                            if (weather.City.CityCode == info.CityCode)

                            {
                                cw = weather;
                                // A code missing from the dictionary keeps the saved weather with
                                // its saved CityInfo, instead of dropping the city.
                                if (!m_AllCityDic.TryGetValue(info.CityCode, out cityFromDB))
                                {
                                    break;
                                }

                                // The dictionary entry, which is loaded for the current language,
                                // replaces the saved CityInfo in the weather entry.
                                cw.City = cityFromDB;
                                break;
                            }
                        }
                    }
                    // A city with no saved weather starts empty. It takes its CityInfo from the
                    // dictionary when possible, else from the saved list entry.
                    if (cw == null)
                    {
                        cw = new CityWeather();

                        if (m_AllCityDic.TryGetValue(info.CityCode, out cityFromDB))
                        {
                            cw.City = cityFromDB;
                        }
                        else
                        {
                            cw.City = info;
                        }
                    }
                    m_CityWeatherList.AddLast(cw);
                }
            }
            catch (Exception exception)
            {
                LogUtil.Error("LoadSetting() error! exception: {0}, callstack: {1}", exception, exception.StackTrace);
            }
            LogUtil.Reg("LoadSetting: {0}", (DateTime.Now - startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Reconciles the token setting with the app's saved data for the city whose code equals
        /// tokenCityCode. The newer side wins. A newer token overwrites the first forecast and the
        /// update times. An older or equal token is overwritten with the app's current values and
        /// saved.
        /// </summary>
        private void SyncTokenSetting(string tokenCityCode)
        {
            DateTime startTime = System.DateTime.Now;

            LogUtil.Reg("+++SyncTokenSetting()");
            try
            {
                TokenSetting tokenSetting = null;
                // Without a loaded token setting, nothing is changed and only a log line is
                // written.
                if (WeatherServiceSetting.LoadTokenSetting(out tokenSetting) && tokenSetting != null)
                {
                    CityWeather tokenCityWeather = null;
                    foreach (CityWeather cityWeather in m_CityWeatherList)
                    {
                        if (cityWeather.City.CityCode == tokenCityCode)
                        {
                            tokenCityWeather = cityWeather;
                            CityInfo tokenCity = cityWeather.City;
                            // Coordinates and name are copied only into a my-location city, and
                            // only when the token's code matches its city code or its location
                            // code. An ordinary city skips this step but still takes part in the
                            // weather sync below.
                            if( tokenCity.Type == CityType.MyLocation &&
                                (
                                    (!string.IsNullOrEmpty(tokenCity.CityCode) && tokenCity.CityCode == tokenSetting.CityCode)
                                    ||
                                    (!string.IsNullOrEmpty(tokenCity.LocationCode) && tokenCity.LocationCode == tokenSetting.CityCode)
                                )
                              )
                            {
                                if (tokenSetting.Longitude != null)
                                {
                                    tokenCity.Longitude = (double)tokenSetting.Longitude;
                                }
                                if (tokenSetting.Latitude != null)
                                {
                                    tokenCity.Latitude = (double)tokenSetting.Latitude;
                                }
                                if (!string.IsNullOrEmpty(tokenSetting.CityName))
                                {
                                    tokenCity.CityName = tokenSetting.CityName;
                                }
                            }
                            break;
                        }
                    }
                    // Syncing needs the city to be in the list with forecasts and an update time,
                    // and needs the token to carry every value and a time. If any is missing, each
                    // check is logged and nothing changes.
                    if (tokenCityWeather != null &&
                        tokenCityWeather.RawForecasts != null &&
                        tokenCityWeather.LastUpdateTime != DateTime.MinValue &&
                        tokenSetting.IsCelsius != null &&
                        tokenSetting.Condition != null &&
                        tokenSetting.Temperature != null &&
                        tokenSetting.TemperatureLow != null &&
                        tokenSetting.TemperatureHigh != null &&
                        tokenSetting.LastUpdateTime != DateTime.MinValue)
                    {
                        // Strictly newer only. Equal times take the write-back branch.
                        if (tokenSetting.LastUpdateTime > tokenCityWeather.LastUpdateTime)
                        {
                            // Only the calendar dates are compared. An app update at 23:50 and a
                            // token update at 00:10 the next day give passDays 1.0, even though 20
                            // minutes passed.
                            DateTime tokenLastUpdateTime = new DateTime(tokenSetting.LastUpdateTime.Year, tokenSetting.LastUpdateTime.Month, tokenSetting.LastUpdateTime.Day);
                            DateTime appLastUpdateTime = new DateTime(tokenCityWeather.LastUpdateTime.Year, tokenCityWeather.LastUpdateTime.Month, tokenCityWeather.LastUpdateTime.Day);
                            double passDays = (tokenLastUpdateTime - appLastUpdateTime).TotalDays;
                            LogUtil.Reg( "   token last update time: {0}, db last update time: {1}, pass days: {2}", tokenSetting.LastUpdateTime, tokenCityWeather.LastUpdateTime, passDays );
                            // web service only contains 5 days data
                            // discard today's weather data when days passed >= 1.0
                            if (passDays >= 1.0 || tokenCityWeather.RawForecasts.Length <= 0)
                            {
                                DailyWeatherInfo[] newForecasts;
                                // Shifts the stored forecasts left by the number of days passed,
                                // so the entry for the token's day moves to index 0. With passDays
                                // 2.0 and at least three entries, entries 2 onward move to 0
                                // onward. When there are too few entries for the shift, or five or
                                // more days passed, the else branch clears everything. For
                                // example, passDays 1.0 with only one entry clears.
                                if (passDays < 2.0 && tokenCityWeather.RawForecasts.Length > 1)
                                {
                                    newForecasts = new DailyWeatherInfo[CityWeather.MAX_FORECAST_COUNT];
                                    for (int i = 1; i < tokenCityWeather.RawForecasts.Length; i++)
                                    {
                                        newForecasts[i - 1] = tokenCityWeather.RawForecasts[i];
                                    }
                                    tokenCityWeather.RawForecasts = newForecasts;
                                }
                                else if (passDays < 3.0 && tokenCityWeather.RawForecasts.Length > 2)
                                {
                                    newForecasts = new DailyWeatherInfo[CityWeather.MAX_FORECAST_COUNT];
                                    for (int i = 2; i < tokenCityWeather.RawForecasts.Length; i++)
                                    {
                                        newForecasts[i - 2] = tokenCityWeather.RawForecasts[i];
                                    }
                                    tokenCityWeather.RawForecasts = newForecasts;
                                }
                                else if (passDays < 4.0 && tokenCityWeather.RawForecasts.Length > 3)
                                {
                                    newForecasts = new DailyWeatherInfo[CityWeather.MAX_FORECAST_COUNT];
                                    for (int i = 3; i < tokenCityWeather.RawForecasts.Length; i++)
                                    {
                                        newForecasts[i - 3] = tokenCityWeather.RawForecasts[i];
                                    }
                                    tokenCityWeather.RawForecasts = newForecasts;
                                }
                                else if (passDays < 5.0 && tokenCityWeather.RawForecasts.Length > 4)
                                {
                                    newForecasts = new DailyWeatherInfo[CityWeather.MAX_FORECAST_COUNT];
                                    for (int i = 4; i < tokenCityWeather.RawForecasts.Length; i++)
                                    {
                                        newForecasts[i - 4] = tokenCityWeather.RawForecasts[i];
                                    }
                                    tokenCityWeather.RawForecasts = newForecasts;
                                }
                                else  // clear all weather data
                                {
                                    // Leaves a single blank first day so the token's values below
                                    // have an entry to go into.
                                    tokenCityWeather.RawForecasts = new DailyWeatherInfo[CityWeather.MAX_FORECAST_COUNT];
                                    tokenCityWeather.RawForecasts[0] = new DailyWeatherInfo();
                                }
                            }

                            LogUtil.Reg( "   sync weather data: {0}, {1}, {2}, {3}, {4}", tokenSetting.IsCelsius, tokenSetting.Temperature, tokenSetting.TemperatureLow, tokenSetting.TemperatureHigh, tokenSetting.Condition );
                            // Index 0 is the first day after any shift. When passDays is under 1
                            // and forecasts exist, the existing first day is overwritten.
                            DailyWeatherInfo dailyWeatherInfo = tokenCityWeather.RawForecasts[0];
                            // Only the fields of the token's unit are set. The other unit's fields
                            // keep their old values.
                            if (tokenSetting.IsCelsius == true)
                            {
                                dailyWeatherInfo.CurrentC = (int)tokenSetting.Temperature;
                                dailyWeatherInfo.LowC = (int)tokenSetting.TemperatureLow;
                                dailyWeatherInfo.HighC = (int)tokenSetting.TemperatureHigh;
                            }
                            else
                            {
                                dailyWeatherInfo.CurrentF = (int)tokenSetting.Temperature;
                                dailyWeatherInfo.LowF = (int)tokenSetting.TemperatureLow;
                                dailyWeatherInfo.HighF = (int)tokenSetting.TemperatureHigh;
                            }
                            dailyWeatherInfo.Condition = (WeatherCondition)tokenSetting.Condition;
                            LogUtil.Reg("   sync last update time: {0}", tokenSetting.LastUpdateTime);

                            // RealLastUpdateTime also moves forward, so a recent token time can
                            // make DownloadCityWeather take the fake path for this city in the
                            // next round.
                            tokenCityWeather.RealLastUpdateTime = tokenCityWeather.LastUpdateTime = tokenSetting.LastUpdateTime;
                        }
                        else
                        {
                            LogUtil.Reg( "   skip syncing: token last update time({0}) is prior to app last update time({1})", tokenSetting.LastUpdateTime, tokenCityWeather.LastUpdateTime );
                            // The first entry of Forecasts is written back into the token, in the
                            // token's own unit.
                            DailyWeatherInfo[] adaptedForecasts = tokenCityWeather.Forecasts;
                            if (adaptedForecasts != null && adaptedForecasts.Length > 0)
                            {
                                DailyWeatherInfo adaptedWeather = adaptedForecasts[0];
                                if (tokenSetting.IsCelsius == true)
                                {
                                    tokenSetting.Temperature = adaptedWeather.CurrentC;
                                    tokenSetting.TemperatureLow = adaptedWeather.LowC;
                                    tokenSetting.TemperatureHigh = adaptedWeather.HighC;
                                }
                                else
                                {
                                    tokenSetting.Temperature = adaptedWeather.CurrentF;
                                    tokenSetting.TemperatureLow = adaptedWeather.LowF;
                                    tokenSetting.TemperatureHigh = adaptedWeather.HighF;
                                }
                                tokenSetting.Condition = (uint)adaptedWeather.Condition;
                                LogUtil.Reg("   sync back weather data: {0}, {1}, {2}, {3}", tokenSetting.Temperature, tokenSetting.TemperatureLow, tokenSetting.TemperatureHigh, tokenSetting.Condition);
                                // The token then carries the app's update time, so the next sync
                                // compares equal times and writes back again rather than
                                // overwriting.
                                tokenSetting.LastUpdateTime = tokenCityWeather.LastUpdateTime;
                                LogUtil.Reg("   sync back last update time: {0}", tokenSetting.LastUpdateTime);
                                // Persisted only when there was a first forecast to copy.
                                WeatherServiceSetting.SaveTokenSetting(tokenSetting);
                            }
                            else
                            {
                                LogUtil.Reg( "   no data to sync back" );
                            }
                        }
                    }
                    else
                    {
                        LogUtil.Reg("   skip syncing: data is not complete");
                        LogUtil.Reg("      tokenCityWeather is {0}", ((null == tokenCityWeather) ? "not ok" : "ok"));
                        if (tokenCityWeather != null)
                        {
                            LogUtil.Reg("      tokenCityWeather.RawForecasts is {0}", ((null == tokenCityWeather.RawForecasts) ? "not ok" : "ok"));
                            LogUtil.Reg("      tokenCityWeather.LastUpdateTime is {0}", ((DateTime.MinValue == tokenCityWeather.LastUpdateTime) ? "not ok" : "ok"));
                        }
                        LogUtil.Reg("      tokenSetting.IsCelsius is {0}", ((null == tokenSetting.IsCelsius) ? "not ok" : "ok"));
                        LogUtil.Reg("      tokenSetting.Condition is {0}", ((null == tokenSetting.Condition) ? "not ok" : "ok"));
                        LogUtil.Reg("      tokenSetting.Temperature is {0}", ((null == tokenSetting.Temperature) ? "not ok" : "ok"));
                        LogUtil.Reg("      tokenSetting.TemperatureLow is {0}", ((null == tokenSetting.TemperatureLow) ? "not ok" : "ok"));
                        LogUtil.Reg("      tokenSetting.TemperatureHigh is {0}", ((null == tokenSetting.TemperatureHigh) ? "not ok" : "ok"));
                        LogUtil.Reg("      tokenSetting.LastUpdateTime is {0}", ((DateTime.MinValue == tokenSetting.LastUpdateTime) ? "not ok" : "ok"));
                    }
                }
                else
                {
                    LogUtil.Reg("   load token setting fail!");
                }
            }
            catch (Exception exception)
            {
                LogUtil.Error("SyncTokenSetting() error! exception: {0}, callstack: {1}", exception, exception.StackTrace);
            }
            LogUtil.Reg("---SyncTokenSetting: {0}", (DateTime.Now - startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Loads the city dictionary from the per-language XML resource when neither it nor its
        /// cache is loaded yet. It maps each element's attributes onto a CityInfo keyed by city
        /// code.
        /// </summary>
        private void LoadCityDatabase()
        {
            if (m_AllCityDicLoaded)
            {
                return;
            }

            // load cache
            if (WeatherServiceSetting.LoadAllCityCache(m_CurrentLanguage, out m_AllCityDic))
            {
                m_AllCityDicLoaded = true;
                return;
            }

            LogUtil.Reg("+++LoadCityDatabase");
            DateTime start = DateTime.Now;

            m_AllCityDic = new Dictionary<string, CityInfo>();

            try
            {
                Assembly asm;
                // The array entry taken is the one at the integer value of m_CurrentLanguage, so
                // the array order must match the LanguageID values. The same holds for every such
                // array in the loaders.
                asm = Assembly.Load((new string[] { "WeatherServiceDB_0409", 
                                                        "WeatherServiceDB_0407", 
                                                        "WeatherServiceDB_040C", 
                                                        "WeatherServiceDB_0410", 
                                                        "WeatherServiceDB_0C0A" 
        })[(int)m_CurrentLanguage]);
                foreach (string res in asm.GetManifestResourceNames())
                {
                    LogUtil.Reg("res = {0}", res);
                }

                Stream istream = asm.GetManifestResourceStream( 
                                                (new string[] { "WeatherServiceDB_0409.Data.AllCities.0409.xml",
                                                                         "WeatherServiceDB_0407.Data.AllCities.0407.xml",
                                                                         "WeatherServiceDB_040C.Data.AllCities.040C.xml", 
                                                                         "WeatherServiceDB_0410.Data.AllCities.0410.xml", 
                                                                         "WeatherServiceDB_0C0A.Data.AllCities.0C0A.xml"
        })[(int)m_CurrentLanguage]);

                XDocument doc = XDocument.Load(istream);

                istream.Close();

                // Each child of the root element is one city. Attributes with other names are
                // ignored.
                XElement AllCities = doc.Element("allcities");
                foreach (XElement element in AllCities.Elements())
                {
                    CityInfo info = new CityInfo();
                    string cityCode = null;

                    foreach (XAttribute att in element.Attributes())
                    {
                        if (att.Name == "citycode")
                        {
                            cityCode = att.Value;
                            info.CityCode = cityCode;
                        }
                        else if (att.Name == "city")
                        {
                            info.CityName = att.Value;
                        }
                        else if (att.Name == "city_search")
                        {
                            info.CityNameSearch = att.Value;
                        }
                        else if (att.Name == "city_search_eng")
                        {
                            info.CityNameSearchEng = att.Value;
                        }
                        else if (att.Name == "country")
                        {
                            info.CountryName = att.Value;
                        }
                        else if (att.Name == "country_search")
                        {
                            info.CountryNameSearch = att.Value;
                        }
                        else if (att.Name == "country_search_eng")
                        {
                            info.CountryNameSearchEng = att.Value;
                        }
                        else if (att.Name == "state")
                        {
                            info.StateName = att.Value;
                        }
                        else if (att.Name == "state_search")
                        {
                            info.StateNameSearch = att.Value;
                        }
                        else if (att.Name == "msid")
                        {
                            info.TimezoneID = Convert.ToInt32(att.Value);
                        }
                    }
                    // A repeated code keeps the later element. An element without a citycode gives
                    // a null key, which throws; the catch then stops loading and leaves
                    // m_AllCityDicLoaded false.
                    m_AllCityDic[cityCode] = info;
                }
                m_AllCityDicLoaded = true;
            }
            catch (Exception exception)
            {
                LogUtil.Error("exception raised: {0}, stacktrace: {1}", exception, exception.StackTrace);
            }
            LogUtil.Reg("---LoadCityDatabase: elapsed time: {0}", (DateTime.Now - start).TotalMilliseconds);
        }

        /// <summary>
        /// Loads the city dictionary from the per-language binary resource, unless it is already
        /// loaded or the cache supplies it. Init uses this loader. On any failure, m_AllCityDic
        /// holds whatever was read before the exception.
        /// </summary>
        private void LoadBinaryCityDatabase()
        {
            if (m_AllCityDicLoaded)
            {
                return;
            }

            // load cache
            if (WeatherServiceSetting.LoadAllCityCache(m_CurrentLanguage, out m_AllCityDic))
            {
                m_AllCityDicLoaded = true;
                return;
            }

            LogUtil.Reg("+++LoadBinaryCityDatabase");
            DateTime start = DateTime.Now;

            m_AllCityDic = new Dictionary<string, CityInfo>();
            try
            {
                Assembly asm;
                asm = Assembly.Load( (new string[] { "WeatherServiceDB_0409", 
                                                        "WeatherServiceDB_0407", 
                                                        "WeatherServiceDB_040C", 
                                                        "WeatherServiceDB_0410", 
                                                        "WeatherServiceDB_0C0A"  
        })[(int)m_CurrentLanguage]);
                foreach (string res in asm.GetManifestResourceNames())
                {
                    LogUtil.Reg("res = {0}", res);
                }

                // Name of the binary resource inside the assembly chosen above, picked by the same
                // language index.
                string datFileName = (new string[] { "WeatherServiceDB_0409.Data.0409_All_Cities.dat",
                                                    "WeatherServiceDB_0407.Data.0407_All_Cities.dat",
                                                    "WeatherServiceDB_040C.Data.040C_All_Cities.dat", 
                                                    "WeatherServiceDB_0410.Data.0410_All_Cities.dat", 
                                                    "WeatherServiceDB_0C0A.Data.0C0A_All_Cities.dat"  
        })[(int)m_CurrentLanguage];
                using (Stream resStream = asm.GetManifestResourceStream(datFileName))
                {
                    Byte[] buf = new Byte[resStream.Length];
                    resStream.Read(buf, 0, buf.Length);

                    using (MemoryStream memStream = new MemoryStream(buf, false))
                    using (BinaryReader binReader = new BinaryReader(memStream))
                    {
                        // The layout is a 32-bit count followed by that many records. Each record
                        // holds nine length-prefixed strings in the order read below, and then a
                        // 32-bit timezone id.
                        int count = binReader.ReadInt32();
                        if (count > 0)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                CityInfo info = new CityInfo();

                                info.CityCode = binReader.ReadString();
                                info.CityName = binReader.ReadString();
                                info.CityNameSearch = binReader.ReadString();
                                info.CityNameSearchEng = binReader.ReadString();
                                info.CountryName = binReader.ReadString();
                                info.CountryNameSearch = binReader.ReadString();
                                info.CountryNameSearchEng = binReader.ReadString();
                                info.StateName = binReader.ReadString();
                                info.StateNameSearch = binReader.ReadString();
                                info.TimezoneID = binReader.ReadInt32();

                                // The indexer overwrites, so of two records with the same code the
                                // later one wins.
                                m_AllCityDic[info.CityCode] = info;
                            }
                            // Set only when the count is positive. With a count of zero or less
                            // the dictionary stays empty and m_AllCityDicLoaded stays false, so a
                            // later call tries the cache and resource again.
                            m_AllCityDicLoaded = true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtil.Error("exception raised: {0}, stacktrace: {1}", exception, exception.StackTrace);
            }
            LogUtil.Reg("---LoadBinaryCityDatabase: elapsed time: {0}", (DateTime.Now - start).TotalMilliseconds);
        }

        // create index of city by first character
        private void LoadCityIndex()
        {
            // Returns at once once loaded, so repeated calls cost nothing. m_AllCityDic must
            // already be filled, because index entries are resolved through it.
            if (m_AllCityIndexLoaded)
            {
                return;
            }

            // load cache
            if (WeatherServiceSetting.LoadCityIndexCache(m_CurrentLanguage, m_AllCityDic, out m_AllCityIndex))
            {
                m_AllCityIndexLoaded = true;
                return;
            }

            LogUtil.Reg("+++LoadCityIndex");
            DateTime start = DateTime.Now;

            // Each index element has a "char" attribute, and only its first character is used as
            // the key. Child elements hold city codes. A code not in the dictionary is logged and
            // skipped. A repeated key makes Add throw, which stops loading with the flag left
            // false.
            m_AllCityIndex = new Dictionary<char, LinkedList<CityInfo>>();

            try
            {
                Assembly asm;
                asm = Assembly.Load( (new string[] { "WeatherServiceDB_0409", 
                                                                     "WeatherServiceDB_0407", 
                                                                     "WeatherServiceDB_040C", 
                                                                     "WeatherServiceDB_0410", 
                                                                     "WeatherServiceDB_0C0A"  
                })[(int)m_CurrentLanguage]);

                Stream istream = asm.GetManifestResourceStream(
                                                (new string[] { "WeatherServiceDB_0409.Data.CityIndex.0409.xml",
                                                                         "WeatherServiceDB_0407.Data.CityIndex.0407.xml",
                                                                         "WeatherServiceDB_040C.Data.CityIndex.040C.xml", 
                                                                         "WeatherServiceDB_0410.Data.CityIndex.0410.xml", 
                                                                         "WeatherServiceDB_0C0A.Data.CityIndex.0C0A.xml"
        })[(int)m_CurrentLanguage]);
                XDocument doc = XDocument.Load(istream);
                istream.Close();

                XElement indexes = doc.Element("indexes");
                foreach (XElement element in indexes.Elements())
                {
                    XAttribute chAttribute = element.Attribute("char");
                    char ch = chAttribute.Value[0];
                    LinkedList<CityInfo> list = new LinkedList<CityInfo>();

                    foreach (XElement cityCode in element.Elements())
                    {
                        string code = cityCode.Value;
                        CityInfo info = null;
                        if (m_AllCityDic.TryGetValue(code, out info))
                        {
                            list.AddLast(info);
                        }
                        else
                        {
                            LogUtil.Error("{0} is not found in city list", code);
                        }
                    }

                    m_AllCityIndex.Add(ch, list);
                }
                m_AllCityIndexLoaded = true;
            }
            catch (Exception exception)
            {
                LogUtil.Error("exception raised: {0}, stacktrace: {1}", exception, exception.StackTrace);
            }
            LogUtil.Reg("---LoadCityIndex: elapsed time: {0}", (DateTime.Now - start).TotalMilliseconds);
        }

        // create index of city by first character
        private void LoadBinaryCityIndex()
        {
            // Binary counterpart of LoadCityIndex, and the loader PrepareSearch uses. The cache is
            // tried first and receives m_AllCityDic to resolve codes.
            if (m_AllCityIndexLoaded)
            {
                return;
            }

            // load cache
            if (WeatherServiceSetting.LoadCityIndexCache(m_CurrentLanguage, m_AllCityDic, out m_AllCityIndex))
            {
                m_AllCityIndexLoaded = true;
                return;
            }

            LogUtil.Reg("+++LoadBinaryCityIndex");
            DateTime start = DateTime.Now;

            // Built fresh, so a failed load leaves a partly filled index that SearchCity still
            // uses, while m_AllCityIndexLoaded stays false.
            m_AllCityIndex = new Dictionary<char, LinkedList<CityInfo>>();

            
            Assembly asm = null;
            String datFileName = null;
            Stream resStream = null;
            Byte[] buf = null;
            MemoryStream memStream = null;
            BinaryReader binReader = null;
            LinkedList<CityInfo> list = null;
            char ch;
            int count, countInList;
            string cityCode;
            CityInfo info;
            try
            {
                asm = Assembly.Load( (new string[] { "WeatherServiceDB_0409", 
                                                                     "WeatherServiceDB_0407", 
                                                                     "WeatherServiceDB_040C", 
                                                                     "WeatherServiceDB_0410", 
                                                                     "WeatherServiceDB_0C0A"  
                })[(int)m_CurrentLanguage]);

                datFileName = (new string[] { "WeatherServiceDB_0409.Data.0409_CityIndex.dat",
                                                    "WeatherServiceDB_0407.Data.0407_CityIndex.dat",
                                                    "WeatherServiceDB_040C.Data.040C_CityIndex.dat", 
                                                    "WeatherServiceDB_0410.Data.0410_CityIndex.dat", 
                                                    "WeatherServiceDB_0C0A.Data.0C0A_CityIndex.dat"  
        })[(int)m_CurrentLanguage];

                resStream = asm.GetManifestResourceStream(datFileName);
                buf = new Byte[resStream.Length];
                resStream.Read(buf, 0, buf.Length);

                memStream = new MemoryStream(buf, false);
                binReader = new BinaryReader(memStream);
                // The layout is a 32-bit group count. Each group has a character, a 32-bit city
                // count, and that many length-prefixed city codes.
                count = binReader.ReadInt32();
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        list = new LinkedList<CityInfo>();
                        // Codes not found in m_AllCityDic are logged and left out of the group, so
                        // a bucket can hold fewer cities than its stored count.
                        ch = binReader.ReadChar();
                        countInList = binReader.ReadInt32();
                        for (int j = 0; j < countInList; j++)
                        {
                            cityCode = binReader.ReadString();
                            info = null;
                            if (m_AllCityDic.TryGetValue(cityCode, out info))
                            {
                                list.AddLast(info);
                            }
                            else
                            {
                                LogUtil.Error("{0} is not found in city list", cityCode);
                            }
                        }
                        // Add throws on a repeated character. The catch ends loading there, and
                        // groups read before it stay in the index.
                        m_AllCityIndex.Add(ch, list);
                    }
                    m_AllCityIndexLoaded = true;
                }
            }
            catch (Exception exception)
            {
                LogUtil.Error("exception raised: {0}, stacktrace: {1}", exception, exception.StackTrace);
            }

            // The reader and streams are disposed after the try whether or not loading failed, in
            // reverse order of creation.
            if (binReader != null)
            {
                binReader.Dispose();
            }

            if (memStream != null)
            {
                memStream.Dispose();
            }

            if (resStream != null)
            {
                resStream.Dispose();
            }

            LogUtil.Reg("---LoadBinaryCityIndex: elapsed time: {0}", (DateTime.Now - start).TotalMilliseconds);
        }

        /// <summary>
        /// Writes the CityInfo of every entry in list order and clears the pending flag. It returns
        /// the storage result.
        /// </summary>
        private bool SaveUserCityList()
        {
            CityInfo[] userCityArray = new CityInfo[m_CityWeatherList.Count];
            int i = 0;
            foreach (CityWeather cityWeather in m_CityWeatherList)
            {
                userCityArray[i++] = cityWeather.City;
            }
            bool result = WeatherServiceSetting.SaveUserCityList(userCityArray);
            // The flag is cleared even when the write fails, so a failed save is not retried
            // automatically.
            m_bNeedToSaveUserCityList = false;
            return result;
        }

        /// <summary>
        /// Writes all entries' weather and clears the pending flag, whatever the storage result.
        /// </summary>
        private bool SaveCityWeather()
        {
            bool result = WeatherServiceSetting.SaveCityWeather(m_CityWeatherList);
            m_bNeedToSaveCityWeather = false;
            return result;
        }

        /// <summary>
        /// Chooses the database language and the name-query id from the two-letter prefix of the UI
        /// culture name. For example, "de-DE" gives German.
        /// </summary>
        private void QueryCurrentLanguage()
        {
            switch (CultureInfo.CurrentUICulture.Name.Substring(0, 2).ToLower())
            {
                case "en":
                    m_CurrentLanguage = LanguageID.LID_ENGLISH;
                    m_nQueryLanguageId = 1;
                    break;
                case "de":
                    m_CurrentLanguage = LanguageID.LID_GERMAN;
                    m_nQueryLanguageId = 9;
                    break;
                case "fr":
                    m_CurrentLanguage = LanguageID.LID_FRENCH;
                    m_nQueryLanguageId = 3;
                    break;
                case "it":
                    m_CurrentLanguage = LanguageID.LID_ITALIAN;
                    m_nQueryLanguageId = 8;
                    break;
                case "es":
                    m_CurrentLanguage = LanguageID.LID_SPANISH;
                    m_nQueryLanguageId = 2;
                    break;
                // Any other language falls back to English for both the database and the name
                // query.
                default:
                    m_CurrentLanguage = LanguageID.LID_ENGLISH;
                    m_nQueryLanguageId = 1;
                    break;
            }
        }
    }
}
