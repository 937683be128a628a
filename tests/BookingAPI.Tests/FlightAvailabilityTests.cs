/*
 * Posts flight contracts to the availability and special-service actions. It checks the sold and
 * price-changed flags and the per-flight seat, baggage and meal lists. Contract builds one fixed
 * itinerary whose fares add up to 8000 + 1200 = 9200, so a total of 9000 marks a price change and
 * a past date marks a sold flight. The multi-supplier tests split that itinerary between two
 * suppliers by gdsName and check how their answers are joined.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BookingAPI.Tests
{
    [Collection("api")]
    public class FlightAvailabilityTests
    {
        private readonly ApiFixture _api;

        public FlightAvailabilityTests(ApiFixture api) => _api = api;

        private static object Flight(string number, string from, string to, string date) =>
            new { flightNumber = number, fromCode = from, toCode = to, departureDate = date, departureTime = "10:00" };

        // Two trips (DEL-BOM-GOI, GOI-DEL), two adults at 8000 and an infant at 1200 in the fare details.
        private static object Contract(decimal total, string date = "2027-03-01", string firstGds = "Amadeus", string secondGds = "Amadeus") => new
        {
            portalId = 50,
            totalPrice = total,
            trips = new[]
            {
                new { gdsName = firstGds, listOfFlight = new[] { Flight("AV101", "DEL", "BOM", date), Flight("AV202", "BOM", "GOI", date) } },
                new { gdsName = secondGds, listOfFlight = new[] { Flight("AV303", "GOI", "DEL", "2027-03-10") } }
            },
            fareDetails = new[] { new { paxType = 0, totalFareAmount = 8000m, noofPax = 2 }, new { paxType = 2, totalFareAmount = 1200m, noofPax = 1 } }
        };

        /// <summary>
        /// Every action here answers JSON, so the body is parsed without a status check.
        /// </summary>
        private async Task<JObject> Post(string action, object body)
        {
            var response = await _api.Client().PostAsync("api/Booking/" + action, ApiFixture.Json(body));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// A matching total with a future date is neither sold nor changed. 9000 against fares of
        /// 9200 is a price change, and a past date is sold but not repriced.
        /// </summary>
        [Theory]
        [InlineData(9200, "2027-03-01", false, false)]
        [InlineData(9000, "2027-03-01", false, true)]
        [InlineData(9200, "2020-03-01", true, false)]
        public async Task CheckFlightAvailability_answers_sold_and_price_changed(decimal total, string date, bool sold, bool changed)
        {
            var answer = await Post("CheckFlightAvailability", new { contract = Contract(total, date) });

            Assert.Equal(sold, (bool)answer["isFlightSold"]);
            Assert.Equal(changed, (bool)answer["isPriceChanged"]);
        }

        [Fact]
        public async Task GetAmadeusSSR_answers_seats_and_bags_per_flight_unless_repriced()
        {
            // Seats come one per flight, in itinerary order across both trips, and baggage covers
            // the same three flights.
            var answer = await Post("GetAmadeusSSR", Contract(9200));

            Assert.True((bool)answer["success"]);
            Assert.Equal(new[] { "AV101", "AV202", "AV303" }, answer["seats"].Select(x => (string)x["flightNumber"]));
            Assert.Equal(3, answer["baggages"].Select(x => (string)x["flightNumber"]).Distinct().Count());

            // At 9000 the total no longer matches the fares, and the action answers no success and
            // no seats.
            var repriced = await Post("GetAmadeusSSR", Contract(9000));
            Assert.False((bool)repriced["success"]);
            Assert.Empty(repriced["seats"]);
        }

        [Fact]
        public async Task GetMultiSSR_answers_no_success_when_a_supplier_s_part_fails()
        {
            // The Indigo request names no GDS, so its part fails after Amadeus answered.
            var answer = await Post("GetMultiSSR", new { gdsRequest = Contract(9200), indigoRequest = new { trips = new object[0] } });

            Assert.False((bool)answer["success"]);
            Assert.Empty(answer["seats"]);
        }

        [Theory]
        [InlineData("Amadeus", "Indigo", "AV303")]
        [InlineData("Indigo", "Amadeus", "AV101,AV202")]
        public async Task GetMultiSSR_joins_both_suppliers_in_the_first_trip_s_order(string firstGds, string secondGds, string indigoFlights)
        {
            // Each trip's gdsName decides which supplier's request it goes into.
            var contract = JObject.FromObject(Contract(9200, firstGds: firstGds, secondGds: secondGds));
            // The second request carries only the trips marked for that supplier, together with
            // the same fare details.
            var indigo = new { gdsName = "Indigo", trips = contract["trips"].Where(x => (string)x["gdsName"] == "Indigo"), fareDetails = contract["fareDetails"] };

            var answer = await Post("GetMultiSSR", new { gdsRequest = contract, indigoRequest = indigo });

            Assert.True((bool)answer["success"]);
            // Seats follow the contract's flight order whichever supplier owns the first trip.
            // Meals come only for the second supplier's flights, as listed in the last data
            // column.
            Assert.Equal("AV101,AV202,AV303", string.Join(",", answer["seats"].Select(x => (string)x["flightNumber"])));
            Assert.Equal(indigoFlights, string.Join(",", answer["meals"].Select(x => (string)x["flightNumber"])));
            // The Indigo stand-in charges 1500 an infant; the infant's fare (1200) is added to it.
            Assert.Equal(2700m, (decimal)answer["infantPrice"]);
        }
    }
}
