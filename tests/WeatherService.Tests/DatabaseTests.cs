/*
 * Checks the city database: the localized names of the default cities, prefix search and how it
 * narrows, lookup by full code, and the caches written by SaveDatabaseCache. Each test starts from
 * emptied storage and builds a TestService under a chosen UI culture, so the language of every
 * city and country name follows that culture. The search tests call PrepareSearch before
 * SearchCity. The cache test then reads the files back twice: directly through
 * WeatherServiceSetting and through a second service.
 */
namespace BRARIBEX.WeatherService.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;

    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Clean runs before every test; without it a
        /// city list or cache saved by an earlier test would be loaded by Start.
        /// </summary>
        public DatabaseTests()
        {
            TestService.Clean();
        }

        /// <summary>
        /// Keeps the order of the results, so the assertions also check the order in which cities
        /// come back.
        /// </summary>
        private static string[] Codes(IEnumerable<CityInfo> cities)
        {
            return cities.Select(c => c.CityCode).ToArray();
        }

        /// <summary>
        /// Indexes 1 and 4 of the default list are Tokyo and London in every culture; the other
        /// tests show that index 0 is my location.
        /// </summary>
        [Theory]
        [InlineData("en-US", "Tokyo", "Japan", "London")]
        [InlineData("de-DE", "Tokio", "Japan", "London")]
        [InlineData("fr-FR", "Tokyo", "Japon", "Londres")]
        [InlineData("it-IT", "Tokyo", "Giappone", "Londra")]
        [InlineData("es-ES", "Tokio", "Japón", "Londres")]
        public void InitNamesTheDefaultCitiesInThePhoneLanguage(string culture, string tokyo, string japan, string london)
        {
            TestService service = TestService.Start(culture);

            Assert.Equal(tokyo, service.GetCityInfo(1).CityName);
            Assert.Equal(japan, service.GetCityInfo(1).CountryName);
            Assert.Equal(london, service.GetCityInfo(4).CityName);
        }

        [Fact]
        public void SearchCityMatchesThePrefixOfEverySearchField()
        {
            TestService service = TestService.Start("de-DE");
            service.PrepareSearch();

            // The expected results show that matching ignores case and a leading space and can hit
            // fields other than the city name: "deu" and "GER" both find only the entry coded
            // MÜNCHEN.
            Assert.Equal(new[] { "ASI|JP|JA041|TOKYO" }, Codes(service.SearchCity("Tok")));
            Assert.Equal(new[] { "EUR|DE|GM003|MÜNCHEN" }, Codes(service.SearchCity(" mun")));
            Assert.Equal(new[] { "EUR|DE|GM003|MÜNCHEN" }, Codes(service.SearchCity("deu")));
            Assert.Equal(new[] { "EUR|DE|GM003|MÜNCHEN" }, Codes(service.SearchCity("GER")));
            Assert.Equal(new[] { "NAM|US|WA|SEATTLE" }, Codes(service.SearchCity("wa")));
            // With two matches, Barcelona comes before Madrid.
            Assert.Equal(new[] { "EUR|ES|SP008|BARCELONA", "EUR|ES|SP012|MADRID" }, Codes(service.SearchCity("spa")));
        }

        [Fact]
        public void SearchCityNarrowsTheLastResultAndFindsNothingWithoutAKeywordOrBucket()
        {
            TestService service = TestService.Start();
            service.PrepareSearch();

            // "pa" finds two cities and "par" narrows them to one; the search for "lo" in between
            // must not leave "par" narrowing a list that no longer holds Paris.
            Assert.Equal(new[] { "EUR|FR|FR012|PARIS", "EUR|IT|IT015|PALERMO" }, Codes(service.SearchCity("pa")));
            string[] narrowed = Codes(service.SearchCity("par"));
            Assert.Equal(new[] { "EUR|FR|FR012|PARIS" }, narrowed);
            service.SearchCity("lo");
            Assert.Equal(narrowed, Codes(service.SearchCity("par")));

            // An empty or blank keyword, or one that matches nothing, gives an empty result rather
            // than null.
            Assert.Empty(service.SearchCity(""));
            Assert.Empty(service.SearchCity("   "));
            Assert.Empty(service.SearchCity("xa"));
        }

        [Fact]
        public void QueryCityFindsOnlyAKnownCode()
        {
            TestService service = TestService.Start();

            // Lookup needs the exact full code; in the default en-US culture this code has the
            // name Munich. An unknown, empty or null code gives null.
            Assert.Equal("Munich", service.QueryCity("EUR|DE|GM003|MÜNCHEN").CityName);
            Assert.Null(service.QueryCity("EUR|DE|GM999|NOWHERE"));
            Assert.Null(service.QueryCity(""));
            Assert.Null(service.QueryCity(null));
        }

        [Fact]
        public void SaveDatabaseCacheIsReadBackByAFreshService()
        {
            TestService service = TestService.Start("fr-FR");
            service.PrepareSearch();
            // Search runs before the save, so the saved index can be compared with a live result.
            string[] found = Codes(service.SearchCity("ro"));
            service.SaveDatabaseCache();

            Dictionary<string, CityInfo> cityDic;
            Dictionary<char, LinkedList<CityInfo>> cityIndex;
            // Both caches are read per language; the index cache needs the city dictionary and is
            // keyed by a lowercase first character.
            Assert.True(WeatherServiceSetting.LoadAllCityCache(LanguageID.LID_FRENCH, out cityDic));
            Assert.Equal("Londres", cityDic["EUR|UK|UK124|LONDON"].CityName);
            Assert.True(WeatherServiceSetting.LoadCityIndexCache(LanguageID.LID_FRENCH, cityDic, out cityIndex));
            // The Where keeps only the codes the search found, so the check is that bucket 'r'
            // holds them in the same order.
            Assert.Equal(found, Codes(cityIndex['r']).Where(c => found.Contains(c)));

            // A service started after the save must give the same French names and search results.
            TestService fresh = TestService.Start("fr-FR");
            fresh.PrepareSearch();
            Assert.Equal("Londres", fresh.GetCityInfo(4).CityName);
            Assert.Equal(found, Codes(fresh.SearchCity("ro")));
        }

        [Fact]
        public void CityNameLongJoinsOnlyAState()
        {
            TestService service = TestService.Start();

            // A state is joined after ", " only when the city has one; Paris has none.
            Assert.Equal("Seattle, WA", service.QueryCity("NAM|US|WA|SEATTLE").CityNameLong);
            Assert.Equal("Paris", service.QueryCity("EUR|FR|FR012|PARIS").CityNameLong);
        }

        [Fact]
        public void CityCodeForQueryMakesAccentedCyrillicAndGreekLettersPlain()
        {
            CityInfo city = new CityInfo { CityCode = "EUR|DE|GM003|MÜNCHEN|ÉCOLE|МОСКВА|ΑΘΉΝΑ" };

            // Only the changed letters turn lowercase: Ü becomes u and É becomes e, the Cyrillic
            // and Greek words are lowercased and the accent on Ή is dropped, while the plain Latin
            // letters stay as they were.
            Assert.Equal("EUR|DE|GM003|MuNCHEN|eCOLE|москва|αθηνα", city.CityCodeForQuery);
        }
    }
}
