/*
 * Exercises the dummy-ticket payment flow. DummyTicketPayment creates a ticket row and a gateway
 * redirect, ProcessDummyTicket issues the ticket once a payment is found, and
 * TrackDummyPaymentFailure records a failed payment. A payment is made to look complete by calling
 * PaidTransactions.MarkPaid on the transaction before processing. Each test uses its own email to
 * find its ticket row in the shared database.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ServiceUtility.Helpers;
using Stubs.Suppliers;
using Xunit;

namespace BookingAPI.Tests
{
    [Collection("api")]
    public class DummyTicketTests
    {
        private readonly ApiFixture _api;

        public DummyTicketTests(ApiFixture api) => _api = api;

        private async Task<JObject> Post(string path, object body = null)
        {
            var response = await _api.Client().PostAsync("api/Booking/" + path, body == null ? null : ApiFixture.Json(body));
            // Every action called here answers a JSON object.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// One traveller and one flight at 9000. The email is how each test finds its row
        /// afterwards.
        /// </summary>
        private Task<JObject> Pay(string gateway, string email) => Post("DummyTicketPayment", new
        {
            portalID = 50,
            gateWayType = gateway,
            contract = new
            {
                totalPrice = 9000,
                trips = new[] { new { listOfFlight = new[] { new { fromCode = "DEL", toCode = "BOM", flightNumber = "AI101", departureDate = "2030-03-10" } } } },
                fareDetails = new[] { new { paxType = 0, totalFareAmount = 9000, noofPax = 1 } }
            },
            dummyTravellers = new[] { new { firstName = "Mina", lastName = "Shah", email, contactNo = "9833333333" } }
        });

        [Fact]
        public async Task A_paid_HDFC_ticket_is_booked_once()
        {
            // The redirect decrypts to a JSON payment form whose optionalparam1 is the encrypted
            // success url. The id after ?id= is what ProcessDummyTicket takes.
            var form = JObject.Parse(DecryptStringAES.DecryptByAES((string)(await Pay("HDFC", "paid@mail.example"))["redirectUrl"]));
            var successUrl = DecryptStringAES.DecryptByAES((string)form["optionalparam1"]);
            var id = successUrl.Split("?id=")[1].Split('&')[0];
            // Marks the form's transaction paid with a bank reference, which the ticket then
            // stores as its payment reference.
            PaidTransactions.MarkPaid((string)form["txnid"], "BANK-1");

            var first = await Post("ProcessDummyTicket?id=" + WebUtility.UrlEncode(id));
            // The same id is processed twice to check that the second call does not book again.
            var second = await Post("ProcessDummyTicket?id=" + WebUtility.UrlEncode(id));

            var ticket = _api.Db(db => db.DummyTickets.Single(x => x.Email == "paid@mail.example"));
            Assert.True((bool)first["success"]);
            Assert.Contains("Ticket number: " + ticket.Id, (string)first["responseData"]);
            Assert.False(string.IsNullOrEmpty(ticket.Pnr));
            Assert.Equal("BANK-1", ticket.PaymentReference);
            Assert.Equal("Ticket already Sent", (string)second["message"]);
        }

        [Fact]
        public async Task An_unpaid_PhonePe_ticket_gets_a_payment_error_and_a_note()
        {
            var page = DecryptStringAES.DecryptByAES((string)(await Pay("PhonePe", "unpaid@mail.example"))["redirectUrl"]);
            // The redirect decrypts to a page URL whose last = is followed by the escaped return
            // URL.
            var returnUrl = Uri.UnescapeDataString(page.Substring(page.LastIndexOf('=') + 1));
            var ticket = _api.Db(db => db.DummyTickets.Single(x => x.Email == "unpaid@mail.example"));

            // Nothing is marked paid here, so processing finds no payment.
            var result = await Post("ProcessDummyTicket?id=" + WebUtility.UrlEncode(returnUrl.Split("dummy-payment-success?id=")[1]));

            Assert.Equal("Payment detail not found", (string)result["message"]);
            Assert.True(_api.Db(db => db.DummyTicketNotes.Any(x => x.DummyTicketId == ticket.Id && x.Note.Contains(ticket.UniqueId))));
        }

        [Fact]
        public async Task A_payment_failure_is_noted_encoded_and_mailed()
        {
            await Pay("HDFC", "failed@mail.example");
            var ticket = _api.Db(db => db.DummyTickets.Single(x => x.Email == "failed@mail.example"));

            // The error text holds angle brackets and is URL-encoded for the query.
            await _api.Client().PostAsync($"api/Booking/TrackDummyPaymentFailure?id={ticket.UniqueId}&error=" + WebUtility.UrlEncode("Card <declined>"), null);

            // The note stores the error HTML-encoded inside strong tags.
            Assert.True(_api.Db(db => db.DummyTicketNotes.Any(x => x.DummyTicketId == ticket.Id && x.Note == "<strong>Card &lt;declined&gt;</strong>")));
            Assert.Contains(_api.Mails(), m => m.Contains("Dummy Ticket Payment Failed for Pay U -" + ticket.Id));
        }
    }
}
