/*
 * Drives the supplier booking flow through the HTTP API. Buy creates a booking, and later calls
 * reuse the bookingId, kiwiBookingId and sessionId from its JSON reply to post ticket updates and
 * confirmation webhooks and to query logs. Results are checked against the shared database, the
 * fixture's captured mails, and the returned text or status code. Every test books a distinct
 * flight number and email, because all tests of the "api" collection share one fixture and its
 * data.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BookingAPI.Tests
{
    /// <summary>
    /// In the xUnit collection "api", these tests get the ApiFixture through the constructor and do
    /// not run in parallel with the collection's other classes.
    /// </summary>
    [Collection("api")]
    public class KiwiTests
    {
        private readonly ApiFixture _api;

        public KiwiTests(ApiFixture api) => _api = api;

        /// <summary>
        /// Builds one DEL to BOM trip with two adult passengers, matching noofPax 2 in the fare
        /// details. Flight number and email are the only values a test varies.
        /// </summary>
        private static object Request(string flightNumber, string email) => new
        {
            portalID = 50,
            contract = new
            {
                trips = new[] { new { gdsName = "Kiwi", listOfFlight = new[] { new { fromCode = "DEL", toCode = "BOM", flightNumber, departureDate = "2027-03-10", departCountryCode = "IN" } } } },
                fareDetails = new[] { new { paxType = 0, totalFareAmount = 200m, noofPax = 2 } },
                totalPrice = 210m
            },
            paymentDetail = new
            {
                passangers = new[] { new { firstName = "Asha", lastName = "Rao", paxType = 0 }, new { firstName = "Ravi", lastName = "Rao", paxType = 0 } },
                billingDetails = new { contactDetail = new { email, contactNo = "9800000000" } },
                cardDetails = new { cardHolderName = "Asha Rao" }
            }
        };

        /// <summary>
        /// Parses the reply body without checking the status code, so a body that is not a JSON
        /// object makes JObject.Parse throw.
        /// </summary>
        private async Task<JObject> Buy(string flightNumber, string email)
        {
            var response = await _api.Client().PostAsync("api/Booking/Buy", ApiFixture.Json(Request(flightNumber, email)));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Buy_books_with_kiwi_and_saves_the_kiwi_booking_id()
        {
            var booked = await Buy("K1", "buy@b.example");

            var booking = _api.Db(db => db.Bookings.Single(x => x.Email == "buy@b.example"));
            // The reply's bookingId must equal the stored row's Id, and its kiwiBookingId must
            // equal the value saved on that row. Both travellers are expected as rows, along with
            // a mail addressed to the buyer.
            Assert.Equal((int)booked["bookingId"], booking.Id);
            Assert.Equal((int)booked["kiwiBookingId"], booking.KiwiBookingId);
            Assert.False(string.IsNullOrEmpty((string)booked["sessionId"]));
            Assert.Contains("\"PointOfSale\":\"India\"", booking.BookingRequest);
            Assert.Equal(2, _api.Db(db => db.BookingTravellers.Count(x => x.BookingId == booking.Id)));
            Assert.Contains(_api.Mails(), m => m.Contains("To: buy@b.example"));
        }

        [Fact]
        public async Task UpdateTestTraveller_stores_the_tickets_of_the_kiwi_booking()
        {
            var booked = await Buy("K2", "tickets@b.example");

            // The update is keyed by the kiwiBookingId from Buy, not by the local bookingId.
            var response = await _api.Client().PostAsync("api/Booking/UpdateTestTraveller", ApiFixture.Json(new
            {
                booking_id = (long)booked["kiwiBookingId"],
                passengers = new[] { new { name = "Asha", surname = "Rao", gds_ticket_number = "0981" }, new { name = "Ravi", surname = "Rao", gds_ticket_number = "0982" } }
            }));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var id = (int)booked["bookingId"];
            // Ordering by first name makes the result order predictable: the passenger whose name
            // sorts first holds 0981 and the other holds 0982.
            var tickets = _api.Db(db => db.BookingTravellers.Where(x => x.BookingId == id).OrderBy(x => x.FirstName).Select(x => x.TicketNumber).ToList());
            Assert.Equal(new[] { "0981", "0982" }, tickets);
        }

        /// <summary>
        /// Shapes a booking webhook with a single segment. pnr may be null to model a webhook that
        /// carries no PNR.
        /// </summary>
        private static object Webhook(long bid, string pnr) => new { bid, type = "booking", itinerary = new { segments = new[] { new { src = "DEL", dst = "BOM", pnr } } } };

        [Fact]
        public async Task Confirmation_confirms_the_booking_the_webhook_names()
        {
            var booked = await Buy("K3", "hook@b.example");

            var response = await _api.Client().PostAsync("api/Booking/confirmation", ApiFixture.Json(Webhook((long)booked["kiwiBookingId"], "KQ7XZ2")));

            Assert.Equal("Booking successfully done", await response.Content.ReadAsStringAsync());
            var booking = _api.Db(db => db.Bookings.Single(x => x.Email == "hook@b.example"));
            Assert.Equal("Confirmed", booking.FinalBookingStatus);
            Assert.Equal("KQ7XZ2", booking.Pnr);
        }

        [Fact]
        public async Task A_webhook_without_pnrs_leaves_the_booking_pending_and_an_unknown_one_is_refused()
        {
            var booked = await Buy("K4", "nopnr@b.example");

            // With a null PNR the booking is expected to stay Pending. A bid of 1 is expected to
            // match no booking and to get a 400.
            var pending = await _api.Client().PostAsync("api/Booking/confirmation", ApiFixture.Json(Webhook((long)booked["kiwiBookingId"], null)));
            var unknown = await _api.Client().PostAsync("api/Booking/confirmation", ApiFixture.Json(Webhook(1, "KQ7XZ2")));

            Assert.Equal("Webhook recorded at our end.", await pending.Content.ReadAsStringAsync());
            Assert.Equal("Pending", _api.Db(db => db.Bookings.Single(x => x.Email == "nopnr@b.example").FinalBookingStatus));
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        }

        [Fact]
        public async Task KiwiLogs_gives_the_calls_of_the_session_and_not_found_for_an_unknown_one()
        {
            var sessionId = (string)(await Buy("K5", "logs@b.example"))["sessionId"];

            // The lookup is keyed by the sessionId that Buy returned. Single asserts that exactly
            // one call was logged for it.
            var logs = JArray.Parse(await _api.Client().GetStringAsync("api/Booking/KiwiLogs?searchId=" + sessionId));
            var unknown = await _api.Client().GetAsync("api/Booking/KiwiLogs?searchId=nosuchsearch");

            Assert.Equal("ProcessBooking", (string)logs.Single()["method"]);
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        [Theory]
        [InlineData("kiwi", "Kiwi ProcessBooking")]
        [InlineData("amadeus", "Amadeus VerifyFlight")]
        [InlineData("final", "Kiwi ProcessBooking|Amadeus VerifyFlight")]
        public async Task A_log_sheet_has_a_row_for_each_call_of_the_search(string supplier, string calls)
        {
            // Each case books its own flight and email, then posts the same request to
            // CheckFlightAvailability without reading the reply. The "final" sheet is expected to
            // list the booking row first and the verification row second.
            var flight = "S-" + supplier;
            var sessionId = (string)(await Buy(flight, supplier + "@b.example"))["sessionId"];
            await _api.Client().PostAsync("api/Booking/CheckFlightAvailability", ApiFixture.Json(Request(flight, supplier + "@b.example")));

            var response = await _api.Client().GetAsync($"api/Booking/logs/{supplier}/{sessionId}");
            var unknown = await _api.Client().GetAsync($"api/Booking/logs/{supplier}/nosuchsearch");

            // From the SpreadsheetML document, the first Row is skipped. From each remaining row,
            // the first Data cell is dropped and the next two are joined with a space. The rows
            // are then joined with "|" and compared with the expected calls.
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            var rows = XDocument.Load(await response.Content.ReadAsStreamAsync()).Descendants(ss + "Row").Skip(1)
                .Select(r => string.Join(" ", r.Descendants(ss + "Data").Skip(1).Take(2).Select(d => d.Value)));
            Assert.Equal(calls, string.Join("|", rows));
            Assert.Equal("Logs not found", await unknown.Content.ReadAsStringAsync());
        }
    }
}
