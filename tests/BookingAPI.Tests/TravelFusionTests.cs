/*
 * Exercises the booking endpoints through the HTTP API, posting through clients created for a site
 * URL. ProcessBooking creates a booking, and its bookingId and bookingReferenceNumber feed the
 * detail calls. Outcomes are checked in the shared database tables, the captured mails and the
 * JSON replies. Each test uses its own flight number and email, so queries on the shared data find
 * only its rows.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BookingAPI.Tests
{
    [Collection("api")]
    public class TravelFusionTests
    {
        /// <summary>
        /// Bookings made through a client for this URL are expected to be saved with PortalId 50.
        /// </summary>
        private const string Prirono = "https://www.prirono.com/";
        private readonly ApiFixture _api;

        public TravelFusionTests(ApiFixture api) => _api = api;

        // Two adults on one flight; each test books its own flight number and email.
        private static object Request(string flight, string email, string date = "2027-04-01") => new
        {
            contract = new
            {
                totalPrice = 260m,
                serviceFee = 20m,
                chargedCurrency = "EUR",
                trips = new[] { new { gdsName = "TravelFusion", listOfFlight = new[] { new { flightNumber = flight, fromCode = "LGW", toCode = "BCN", departureDate = date } } } },
                fareDetails = new[] { new { paxType = 0, totalFareAmount = 240m, noofPax = 2 } }
            },
            paymentDetail = new
            {
                passangers = new[] { new { firstName = "Asha", lastName = "Rao" }, new { firstName = "Vikram", lastName = "Rao" } },
                billingDetails = new { contactDetail = new { email, contactNo = "9811111111" }, countryCode = "IN" },
                cardDetails = new { cardHolderName = "Asha Rao" }
            },
            baggageTotal = 30m
        };

        /// <summary>
        /// Parses the reply as JSON without checking the status code. The date defaults to a future
        /// day, and passing a past one leads into the booking error path.
        /// </summary>
        private async Task<JObject> Book(string flight, string email, string date = "2027-04-01")
        {
            var response = await _api.Client(Prirono).PostAsync("api/Booking/ProcessBooking", ApiFixture.Json(Request(flight, email, date)));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ProcessBooking_saves_the_booking_under_a_new_CRM_id()
        {
            var booking = await Book("TF101", "pb@b.example");

            var id = (int)booking["bookingId"];
            var row = _api.Db(db => db.Bookings.Single(x => x.Id == id));
            Assert.Equal(50, row.PortalId);
            Assert.Equal("pb@b.example", row.Email);
            Assert.Equal(2, _api.Db(db => db.BookingTravellers.Count(x => x.BookingId == id)));
            // The returned bookingReferenceNumber must map back to this same bookingId in
            // ProcessedBookings.
            Assert.Equal(id, _api.Db(db => db.ProcessedBookings.Single(x => x.BookingReference == (string)booking["bookingReferenceNumber"]).BookingId));
        }

        [Fact]
        public async Task ProcessBooking_refuses_a_referer_of_no_portal()
        {
            // A URL that belongs to no portal is expected to yield 204 No Content and no saved
            // booking.
            var response = await _api.Client("https://www.nowhere.example/").PostAsync("api/Booking/ProcessBooking", ApiFixture.Json(Request("TF102", "np@b.example")));

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.False(_api.Db(db => db.Bookings.Any(x => x.Email == "np@b.example")));
        }

        [Fact]
        public async Task A_booking_that_fails_after_the_supplier_booked_it_mails_the_reference()
        {
            var request = JObject.FromObject(Request("TF106", "late@b.example"));
            // With crmId set, the test expects a 204 and exactly one error mail naming 'crm-106'.
            // The reference parsed from that mail must already be in ProcessedBookings.
            request["crmId"] = "crm-106";

            var response = await _api.Client(Prirono).PostAsync("api/Booking/ProcessBooking", ApiFixture.Json(request));

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            var mail = Assert.Single(_api.Mails().Select(ApiFixture.Unfold), x => x.Contains("Subject: Error in ProcessBooking") && x.Contains("'crm-106'"));
            // Group 1 captures only the TF-prefixed reference, without the label text.
            var reference = Regex.Match(mail, "Booking reference: (TF[0-9]+)").Groups[1].Value;
            Assert.True(_api.Db(db => db.ProcessedBookings.Any(x => x.BookingReference == reference)));
        }

        [Fact]
        public async Task A_booking_error_adds_the_baggage_notes_the_error_and_mails_the_customer()
        {
            // The 2020 departure date lies in the past. The reply's total is expected to be the
            // 260 total price plus baggageTotal 30, giving 290. A note mentioning "departed" and a
            // mail to the customer quoting CRMID and the booking id are also expected.
            var booking = await Book("TF103", "err@b.example", "2020-04-01");

            var id = (int)booking["bookingId"];
            Assert.Equal(290m, (decimal)booking["contract"]["totalPrice"]);
            Assert.Contains(_api.Db(db => db.BookingNotes.Where(x => x.BookingId == id).Select(x => x.Note).ToList()), n => n.Contains("departed"));
            Assert.Contains(_api.Mails(), m => m.Contains("To: err@b.example") && m.Contains($"CRMID {id}"));
        }

        [Fact]
        public async Task ProcessBookingDetail_answers_the_status_of_the_reference()
        {
            var reference = (string)(await Book("TF104", "pbd@b.example"))["bookingReferenceNumber"];

            var response = await _api.Client(Prirono).PostAsync("api/Booking/ProcessBookingDetail", ApiFixture.Json(new { bookingReference = reference }));

            var detail = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(reference, (string)detail["bookingReference"]);
            // A fresh booking is expected to report BookingInProgress for its reference.
            Assert.Equal("BookingInProgress", (string)detail["status"]);
        }

        [Fact]
        public async Task GetBookingDetail_puts_the_PNR_on_the_booking_and_notes_auto_payment()
        {
            var booking = await Book("TF105", "gbd@b.example");
            var id = (int)booking["bookingId"];

            // Fetching the detail by reference is expected to write the returned PNR onto the
            // booking. It should also store the same BookingSupplier in the request JSON and in
            // the merchant summary, and add an Auto Payment note.
            var response = await _api.Client(Prirono).GetStringAsync("api/Booking/GetBookingDetail?bookingRef=" + booking["bookingReferenceNumber"]);

            var pnr = (string)JObject.Parse(response)["pnr"];
            Assert.False(string.IsNullOrEmpty(pnr));
            Assert.Equal(id, (int)JObject.Parse(response)["bookingId"]);
            var saved = _api.Db(db => db.Bookings.Single(x => x.Id == id));
            Assert.Equal(pnr, saved.Pnr);
            Assert.Equal("TBO", (string)JObject.Parse(saved.BookingRequest)["BookingSupplier"]);
            Assert.Equal("TBO", _api.Db(db => db.MerchantSummaries.Single(x => x.BookingId == id).Merchant));
            Assert.Contains("Auto Payment", _api.Db(db => db.BookingNotes.Where(x => x.BookingId == id).Select(x => x.Note).ToList()));
        }
    }
}
