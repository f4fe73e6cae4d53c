/*
 * Tests the service's city list. It covers what a first start and the registry's default-city
 * values build, and how add, delete and rearrange change the list and raise events. It also checks
 * that a later service restores the saved list with names in its own language, and that index and
 * code lookups agree. Each test cleans the shared state and starts its own service.
 */
namespace BRARIBEX.WeatherService.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;

    public class CityListTests
    {
        private const string MY_LOCATION = "BRARIBEX|MY|LOC|CODE";
        private const string SUBKEY = @"Software\BRARIBEX\BRARIBEX_Weather";

        /// <summary>
        /// xUnit builds a new instance for every test, so Clean runs before each one; a test that
        /// needs a second clean start calls Clean again itself.
        /// </summary>
        public CityListTests()
        {
            TestService.Clean();
        }

        private static string[] Codes(IWeatherService service)
        {
            return service.GetCityWeatherList().Select(c => c.City.CityCode).ToArray();
        }

        [Fact]
        public void FirstStartGivesMyLocationAndTheBuiltInCities()
        {
            TestService service = TestService.Start();

            Assert.Equal(new[] { MY_LOCATION, "ASI|JP|JA041|TOKYO", "ASI|TW|TW018|TAIPEI", "EUR|ES|SP008|BARCELONA", "EUR|UK|UK124|LONDON", "NAM|US|WA|SEATTLE", "EUR|FR|FR012|PARIS" }, Codes(service));
            Assert.Equal(CityType.MyLocation, service.GetCityInfo(0).Type);
            Assert.Equal(new[] { "Tokyo", "Taipei", "Barcelona", "London", "Seattle", "Paris" }, service.GetCityWeatherList().Skip(1).Select(c => c.City.CityName));
        }

        [Fact]
        public void CustomizationInTheRegistryGivesTheDefaultCities()
        {
            // With DefaultLocationList set, the list names the cities and DefaultLocation1 is not
            // used.
            TestService.SetRegistry("DefaultLocationList", "EUR|IT|IT012|ROME,EUR|ES|SP012|MADRID", SUBKEY);
            TestService.SetRegistry("DefaultLocation1", "ASI|JP|JA041|TOKYO", SUBKEY);
            Assert.Equal(new[] { MY_LOCATION, "EUR|IT|IT012|ROME", "EUR|ES|SP012|MADRID" }, Codes(TestService.Start()));

            TestService.Clean();
            // With DefaultLocation3 left unset, the expected list stops at Palermo and leaves out
            // Madrid from DefaultLocation4.
            TestService.SetRegistry("DefaultLocation1", "EUR|IT|IT012|ROME", SUBKEY);
            TestService.SetRegistry("DefaultLocation2", "EUR|IT|IT015|PALERMO", SUBKEY);
            TestService.SetRegistry("DefaultLocation4", "EUR|ES|SP012|MADRID", SUBKEY);
            TestService service = TestService.Start();
            Assert.Equal(new[] { MY_LOCATION, "EUR|IT|IT012|ROME", "EUR|IT|IT015|PALERMO" }, Codes(service));
            Assert.Equal("Palermo", service.GetCityInfo(2).CityName);
        }

        [Fact]
        public void AddDeleteAndRearrangeChangeTheListAndRaiseTheirEvents()
        {
            TestService service = TestService.Start();
            service.PrepareSearch();
            List<string> events = new List<string>();
            service.OnCityAdded += code => events.Add("+" + code);
            service.OnCityDeleted += code => events.Add("-" + code);
            service.OnCityListRearranged += () => events.Add("rearranged");

            service.AddCity(service.QueryCity("EUR|IT|IT012|ROME"));
            service.AddCity(service.SearchCity("madr").First());
            // Indices refer to the list as it stands at each call. After the two adds it holds
            // nine entries, DeleteCity(2) removes Taipei, and {1, 3} then removes Tokyo and
            // London, raising one delete event each.
            service.DeleteCity(2);
            service.DeleteCityList(new[] { 1, 3 });
            // Entry i of the new order is the old entry at position list[i]: 4 puts Rome first and
            // 0 puts my location second, and one rearranged event follows.
            service.RearrangeCityList(new[] { 4, 0, 3, 2, 1, 5 });
            Assert.Equal(new[] { "+EUR|IT|IT012|ROME", "+EUR|ES|SP012|MADRID", "-ASI|TW|TW018|TAIPEI", "-ASI|JP|JA041|TOKYO", "-EUR|UK|UK124|LONDON", "rearranged" }, events);
            Assert.Equal(new[] { "EUR|IT|IT012|ROME", MY_LOCATION, "EUR|FR|FR012|PARIS", "NAM|US|WA|SEATTLE", "EUR|ES|SP008|BARCELONA", "EUR|ES|SP012|MADRID" }, Codes(service));

            events.Clear();
            // With six entries left, the indices 6 and -1 are out of range and the three-entry
            // order has the wrong length, while AddCity(null) has no city. None of these calls
            // raises an event or changes the count.
            service.DeleteCity(6);
            service.DeleteCity(-1);
            service.DeleteCityList(new[] { 6 });
            service.RearrangeCityList(new[] { 1, 0, 6 });
            service.AddCity(null);
            Assert.Empty(events);
            Assert.Equal(6, service.GetCityCount());
        }

        [Fact]
        public void AFreshServiceRestoresTheSavedListWithNamesOfItsLanguage()
        {
            TestService service = TestService.Start();
            service.AddCity(service.QueryCity("EUR|DE|GM003|MÜNCHEN"));
            service.DeleteCity(1);
            service.RearrangeCityList(new[] { 6, 0, 1, 2, 3, 4, 5 });

            TestService fresh = TestService.Start("it-IT");
            Assert.Equal(Codes(service), Codes(fresh));
            // The fresh it-IT service gives Italian names, while the codes and order stay as
            // saved: Munich, added at index 6 and moved ahead of my location, is first.
            Assert.Equal(new[] { "Monaco di Baviera", "<<My location>>", "Taipei", "Barcellona", "Londra", "Seattle", "Parigi" }, fresh.GetCityWeatherList().Select(c => c.City.CityName));
            Assert.Equal(CityType.MyLocation, fresh.GetCityInfo(1).Type);
        }

        [Fact]
        public void LookupsAgreeWithTheList()
        {
            TestService service = TestService.Start();

            Assert.Equal(7, service.GetCityCount());
            Assert.Same(service.GetCityWeather(3), service.GetCityWeather("EUR|ES|SP008|BARCELONA"));
            Assert.Same(service.GetCityWeather(3).City, service.GetCityInfo(3));
            // 7 is one past the last of the seven entries; Munich is not in the default list, so
            // its code finds nothing.
            Assert.Null(service.GetCityWeather(7));
            Assert.Null(service.GetCityWeather(-1));
            Assert.Null(service.GetCityInfo(7));
            Assert.Null(service.GetCityWeather("EUR|DE|GM003|MÜNCHEN"));
        }
    }
}
