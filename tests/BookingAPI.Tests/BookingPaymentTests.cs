/*
 * Drives the booking and payment actions under api/Booking end to end through the shared fixture.
 * It checks their JSON answers, the rows they save and the mails they drop in the outbox. Booking
 * builds the request body that most tests post, and GenerateTicketTests reuses it. Each test tells
 * its own rows and mails apart by a distinct email, portal or marker text, because the database
 * and outbox are shared across the collection. Encrypted fields in the answers are checked by
 * decrypting them with DecryptStringAES.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ServiceUtility.Helpers;
using Xunit;

namespace BookingAPI.Tests
{
    [Collection("api")]
    public class BookingPaymentTests
    {
        private readonly ApiFixture _api;

        public BookingPaymentTests(ApiFixture api) => _api = api;

        // Two passengers on one or two trips, departing in the future at the price the fares add up to.
        public static object Booking(int portal, string gateway, int trips = 1, object sale = null, string email = "pay@b.example")
        {
            // tripTotalPrice splits 24000 over the trips. With trips = 2 each trip carries 24000 /
            // 2 = 12000; with trips = 1 the single trip carries all 24000.
            object Trip(string from, string to, string number, int seq, string date) => new { gdsName = "Amadeus", tripTotalPrice = 24000 / trips, listOfFlight = new[] { new { departCountryCode = "India", fromCode = from, toCode = to, flightNumber = number, departureDate = date, flightSeqNo = seq } } };
            // Take(trips) keeps only the outbound trip when trips is 1.
            var tripList = new[] { Trip("DEL", "BOM", "AI101", 1, "2030-03-01"), Trip("BOM", "DEL", "AI102", 2, "2030-03-08") }.Take(trips);
            // A null sale is serialized as null. Tests pass a sale object only for the card-sale
            // cases, and the email is what later queries use to find this booking's row.
            return new
            {
                portalID = portal,
                gateWayType = gateway,
                sale,
                paymentData = new { },
                contract = new { portalId = portal, trips = tripList, totalPrice = 24000, isLORRIRIADomestic = false, fareDetails = new[] { new { paxType = 0, totalFareAmount = 12000, noofPax = 2 } } },
                paymentDetail = new
                {
                    passangers = new[] { new { firstName = "Asha", lastName = "Rao" }, new { firstName = "Ravi", lastName = "Rao" } },
                    billingDetails = new { name = "Asha Rao", contactDetail = new { email, contactNo = "9812345678" } }
                }
            };
        }

        /// <summary>
        /// Parses the answer as JSON whatever its status, so it fits only actions that answer a
        /// JSON body. A null body posts no content.
        /// </summary>
        private async Task<JsonElement> Post(string path, object body = null, string referer = "http://localhost:3000/")
        {
            var response = await _api.Client(referer).PostAsync("api/Booking/" + path, body == null ? null : ApiFixture.Json(body));
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private async Task<string[]> WaitForMails(Func<string, bool> match)
        {
            // Polls at most 50 times, 100 ms apart (about five seconds), and stops as soon as one
            // mail matches. On timeout the result is empty and the caller's assertion fails.
            for (var i = 0; i < 50 && !_api.Mails().Any(match); i++) await Task.Delay(100);
            return _api.Mails().Where(match).ToArray();
        }

        /// <summary>
        /// crmId comes back as a string holding the booking's numeric id.
        /// </summary>
        private int BookingId(JsonElement answer) => int.Parse(answer.GetProperty("crmId").GetString());

        [Theory]
        [InlineData("PhonePe")]
        [InlineData("Razorpay")]
        [InlineData("Pinelabs")]
        public async Task BookFlightAndPayment_starts_the_gateway_payment_and_saves_the_booking(string gateway)
        {
            // Two trips are posted, so finding the second flight number below shows that both
            // trips were stored.
            var answer = await Post("BookFlightAndPayment", Booking(50, gateway, 2));

            Assert.Equal(gateway, answer.GetProperty("paymentType").GetString());
            // The redirect is only checked to decrypt to something non-empty, since its content
            // differs per gateway.
            Assert.NotEmpty(DecryptStringAES.DecryptByAES(answer.GetProperty("redirectUrl").GetString()));
            var booking = _api.Db(db => db.Bookings.Find(BookingId(answer)));
            Assert.Contains("AI102", booking.BookingRequest);
            Assert.Contains("AI102", booking.VerifyFlightResponse);
            // Single requires exactly one payment history row for this transaction.
            Assert.Equal(gateway, _api.Db(db => db.PaymentHistories.Single(x => x.TransactionId == booking.TransactionId).Gateway));
            Assert.Contains(_api.Db(db => db.BookingNotes.Where(x => x.BookingId == booking.Id).ToList()), x => x.Note.Contains(booking.TransactionId));
        }

        [Fact]
        public async Task BookFlightAndPayment_records_an_approved_ConnexPay_sale()
        {
            // No gateway type is given, only an approved sale with an order number, a card and a
            // guid.
            var answer = await Post("BookFlightAndPayment", Booking(100, null, 1, new { orderNumber = "ORD-T100", status = "Approved", guid = "sale-t100", card = new { last4 = "4242", cardType = "Visa" } }));

            var bookingId = answer.GetProperty("bookingId").GetInt32();
            Assert.False(answer.GetProperty("isBookingError").GetBoolean());
            // The first 20 characters of the decrypted data are skipped, so only the trailing
            // portal and booking part is compared. For booking 7 it must end in _100_7.
            Assert.Equal($"_100_{bookingId}", DecryptStringAES.DecryptByAES(answer.GetProperty("encodedData").GetString()).Substring(20));
            Assert.Equal("ConnexPay", _api.Db(db => db.Bookings.Find(bookingId).ChargedSupplier));
            Assert.Contains(_api.Db(db => db.BookingNotes.Where(x => x.BookingId == bookingId).ToList()), x => x.Note.Contains("SuccessFull: sale-t100"));
        }

        [Fact]
        public async Task BookFlightAndPayment_without_an_order_number_is_a_booking_error()
        {
            // The sale is approved but has no orderNumber.
            var answer = await Post("BookFlightAndPayment", Booking(91, "ConnexPay", 1, new { status = "Approved" }));

            Assert.True(answer.GetProperty("isBookingError").GetBoolean());
            // The answer gives no booking id, so the note is searched for among all notes.
            Assert.Contains(_api.Db(db => db.BookingNotes.ToList()), x => x.Note == "Payment Detail Not found");
        }

        [Fact]
        public async Task BookFlightAndPayment_takes_the_portal_the_referer_allows()
        {
            // Posted through the raw client rather than Post, because a 204 answer has no JSON
            // body to parse.
            var foreign = await _api.Client("https://www.nowhere.example/").PostAsync("api/Booking/BookFlightAndPayment", ApiFixture.Json(Booking(104, "PhonePe", email: "foreign104@b.example")));
            await Post("BookFlightAndPayment", Booking(104, "PhonePe", email: "own104@b.example"), "https://www.valsarios.example/");
            // A listed site that is no portal's books without one.
            await Post("BookFlightAndPayment", Booking(0, "PhonePe", email: "noportal@b.example"), "https://www.prirono.example/");

            // The unlisted referer gets 204 and saves nothing, while the listed referer keeps the
            // portal id it sent.
            Assert.Equal(HttpStatusCode.NoContent, foreign.StatusCode);
            Assert.False(_api.Db(db => db.Bookings.Any(x => x.Email == "foreign104@b.example")));
            Assert.Equal(104, _api.Db(db => db.Bookings.Single(x => x.Email == "own104@b.example").PortalId));
            Assert.Equal(0, _api.Db(db => db.Bookings.Single(x => x.Email == "noportal@b.example").PortalId));
        }

        [Fact]
        public async Task GenerateCrmId_takes_the_portal_from_the_referer()
        {
            // The body asks for portal 0. The assertions below show that the referer decides the
            // stored portal instead.
            var answer = await _api.Client("https://www.prirono.com/").PostAsync("api/Booking/Generate-CrmId", ApiFixture.Json(new { portalID = 0, paymentDetail = new { billingDetails = new { contactDetail = new { email = "crm@b.example", contactNo = "98" } } } }));

            // The action answers the new booking id as a bare number.
            var bookingId = int.Parse(await answer.Content.ReadAsStringAsync());
            var booking = _api.Db(db => db.Bookings.Find(bookingId));
            Assert.Equal(50, booking.PortalId);
            Assert.Equal("crm@b.example", booking.Email);
        }

        [Fact]
        public async Task GetTransactionId_answers_the_transaction_or_nothing()
        {
            // The encrypted id is escaped so the ciphertext passes through the query string
            // unchanged. The action answers the text before the first underscore, here txn123.
            var id = Uri.EscapeDataString(DecryptStringAES.EncryptByAES("txn123_50_7"));

            Assert.Equal("txn123", await _api.Client().GetStringAsync("api/Booking/GetTransactionId?id=" + id));
            // An id that does not decrypt answers an empty string rather than an error.
            Assert.Equal("", await _api.Client().GetStringAsync("api/Booking/GetTransactionId?id=notanid"));
        }

        [Fact]
        public async Task PhonePePaymentRequest_answers_the_decrypted_payment_page()
        {
            // Posted with no body; the answer's data field holds the decrypted page text.
            var answer = await Post("PhonePePaymentRequest");

            Assert.Contains("amount=100000", answer.GetProperty("data").GetString());
        }

        [Fact]
        public async Task TrackPaymentFailure_notes_and_mails_the_error()
        {
            var booking = await Post("BookFlightAndPayment", Booking(50, "PhonePe"));
            var txnId = _api.Db(db => db.Bookings.Find(BookingId(booking)).TransactionId);

            // The T1 suffix makes the error text unique in the shared notes and outbox.
            await _api.Client().PostAsync($"api/Booking/TrackPaymentFailure?id={txnId}&error=Card%20refused%20T1", null);
            // A booking without a transaction, as Generate-CrmId makes, is not one an empty id finds.
            await _api.Client("https://www.prirono.com/").PostAsync("api/Booking/Generate-CrmId", ApiFixture.Json(new { portalID = 0 }));
            await _api.Client().PostAsync("api/Booking/TrackPaymentFailure?id=&error=No%20id%20T1", null);

            Assert.Contains(_api.Db(db => db.BookingNotes.ToList()), x => x.BookingId == BookingId(booking) && x.Note == "Card refused T1");
            // The outbox is read at once, without polling, so this relies on the failure mail
            // being written before the action answers.
            Assert.Single(_api.Mails(), x => x.Contains("Card refused T1") && x.Contains("Payment Failed for Pay U -" + BookingId(booking)));
            Assert.DoesNotContain(_api.Db(db => db.BookingNotes.ToList()), x => x.Note == "No id T1");
        }

        [Fact]
        public async Task SendPendingEmail_mails_the_customer()
        {
            var booking = await Post("BookFlightAndPayment", Booking(50, "PhonePe", email: "pending@b.example"));

            await _api.Client().PostAsync($"api/Booking/send-pending-email/{BookingId(booking)}", null);

            // Matched by the To header, so mails from other tests in the shared outbox are
            // ignored.
            var mail = Assert.Single(await WaitForMails(x => x.Contains("To: pending@b.example")));
            Assert.Contains($"Booking Pending - CRMID {BookingId(booking)}", mail);
        }

        [Fact]
        public async Task FetchBookingDetail_refuses_a_payment_once_the_booking_has_a_PNR()
        {
            var bookingId = BookingId(await Post("BookFlightAndPayment", Booking(50, "PhonePe")));

            // The last route segment is true. Before any PNR is set, the detail includes the first
            // flight's number.
            Assert.Contains("AI101", await _api.Client().GetStringAsync($"api/Booking/fetch-booking-detail/{bookingId}/true"));
            // Writes a PNR straight into the row. SaveChanges is returned only because Db needs a
            // result.
            _api.Db(db => { db.Bookings.Find(bookingId).Pnr = "PNR123"; return db.SaveChanges(); });
            Assert.Contains("\"canProceed\":false", await _api.Client().GetStringAsync($"api/Booking/fetch-booking-detail/{bookingId}/true"));
        }

        [Fact]
        public async Task GetTestBodyResponse_answers_the_fixed_transaction()
        {
            // Until some booking holds the fixed transaction id, the action answers 204 No
            // Content.
            Assert.Equal(HttpStatusCode.NoContent, (await _api.Client().GetAsync("api/Booking/GetTestBodyResponse")).StatusCode);
            var bookingId = BookingId(await Post("BookFlightAndPayment", Booking(50, "PhonePe")));
            // Gives this booking the fixed transaction id that the action looks up.
            _api.Db(db => { db.Bookings.Find(bookingId).TransactionId = "93f1d348e9818006647c"; return db.SaveChanges(); });

            var answer = JsonDocument.Parse(await _api.Client().GetStringAsync("api/Booking/GetTestBodyResponse")).RootElement;
            Assert.Equal("4FGO6A", answer.GetProperty("pnr").GetString());
            Assert.Equal("AI101", answer.GetProperty("contract").GetProperty("trips")[0].GetProperty("listOfFlight")[0].GetProperty("flightNumber").GetString());
        }

        [Fact]
        public async Task SendTestEmail_answers_whether_the_sale_was_cancelled()
        {
            // The fixed sale is none that ConnexPay holds.
            Assert.False((await Post("SendTestEmail", new { })).GetBoolean());
        }
    }
}
