/*
 * Books through BookFlightAndPayment, extracts the id that a gateway's success URL carries and
 * calls GenerateTicket with it. A booking counts as paid only if PaidTransactions.MarkPaid is
 * called on its transaction before GenerateTicket; without that the call is a payment error. For
 * paid bookings the test checks the saved PNR, the payment reference, the queued confirmation mail
 * and the PNR history rows.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ServiceUtility.Helpers;
using Stubs.Suppliers;
using Xunit;

namespace BookingAPI.Tests
{
    [Collection("api")]
    public class GenerateTicketTests
    {
        private readonly ApiFixture _api;

        public GenerateTicketTests(ApiFixture api) => _api = api;

        // Books through BookFlightAndPayment and answers the booking id and its GenerateTicket id.
        private async Task<(int, string, string)> Book(string gateway, string email)
        {
            // Portal 50 with two trips. The email keeps each gateway's mail apart in the shared
            // outbox.
            var response = await _api.Client().PostAsync("api/Booking/BookFlightAndPayment", ApiFixture.Json(BookingPaymentTests.Booking(50, gateway, 2, email: email)));
            var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            var bookingId = int.Parse(answer.GetProperty("crmId").GetString());
            // The transaction id is read from the row, because the answer only gives the crm id.
            var txnId = _api.Db(db => db.Bookings.Find(bookingId).TransactionId);
            var page = DecryptStringAES.DecryptByAES(answer.GetProperty("redirectUrl").GetString());
            // The success url of the PayU form that MakePayment answers, or the one the gateway's page returns to.
            var successUrl = gateway == "Razorpay"
                ? DecryptStringAES.DecryptByAES(JsonDocument.Parse(page).RootElement.GetProperty("optionalparam1").GetString())
                : Uri.UnescapeDataString(page.Substring(page.LastIndexOf('=') + 1));
            // Everything after the first id= is the GenerateTicket id.
            return (bookingId, txnId, successUrl.Substring(successUrl.IndexOf("id=") + 3));
        }

        private async Task<JsonElement> GenerateTicket(string id)
        {
            // Escaped so the id passes through the query string unchanged.
            var response = await _api.Client().PostAsync("api/Booking/GenerateTicket?id=" + Uri.EscapeDataString(id), null);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        [Theory]
        [InlineData("Razorpay")]
        [InlineData("Pinelabs")]
        public async Task A_paid_booking_gets_its_PNR_and_a_queued_mail(string gateway)
        {
            var email = gateway + "@ticket.example";
            var (bookingId, txnId, id) = await Book(gateway, email);
            // Uses the row's transaction id and a per-gateway bank reference that the payment
            // history must later hold.
            PaidTransactions.MarkPaid(txnId, "BANK-" + gateway);

            var answer = await GenerateTicket(id);

            var pnr = answer.GetProperty("pnr").GetString();
            Assert.False(answer.GetProperty("isBookingError").GetBoolean());
            Assert.Equal(pnr, _api.Db(db => db.Bookings.Find(bookingId).Pnr));
            // Exactly one payment history row, holding the bank reference given to MarkPaid.
            Assert.Equal("BANK-" + gateway, _api.Db(db => db.PaymentHistories.Single(x => x.BookingId == bookingId).PaymentReference));
            // Unfold undoes the mail's quoted-printable encoding, so the JSON email field and the
            // link can be matched as plain text.
            Predicate<string> queued = x => x.Contains("To: email-queue@prirono.example") && ApiFixture.Unfold(x) is var body && body.Contains($"\"email\":\"{email}\"") && body.Contains("booking-confirmation?pnr=" + pnr);
            // Both are done by the time GenerateTicket answers, and the answer holds the mail's confirmation link.
            Assert.Single(_api.Mails(), queued);
            Assert.Equal($"https://www.prirono.com/booking-confirmation?pnr={pnr}&portalId=50", answer.GetProperty("confirmationLink").GetString());
            // The booking's PNR, then each trip's through UpdateTripReturnPNR: the outbound one and the inbound airline PNR.
            var history = _api.Db(db => db.PnrHistories.Where(x => x.BookingId == bookingId).OrderBy(x => x.Id).Select(x => x.Pnr).ToList());
            Assert.Equal(3, history.Count);
            Assert.Equal(new[] { pnr, pnr }, history.Take(2));
            Assert.NotEqual(pnr, history[2]);
        }

        [Fact]
        public async Task An_unpaid_booking_is_a_payment_error_with_a_note()
        {
            // Nothing is marked paid for this transaction.
            var (bookingId, _, id) = await Book("PhonePe", "unpaid@ticket.example");

            var answer = await GenerateTicket(id);

            Assert.True(answer.GetProperty("isPaymentError").GetBoolean());
            // No PNR is written for the unpaid booking.
            Assert.Null(_api.Db(db => db.Bookings.Find(bookingId).Pnr));
            Assert.Contains(_api.Db(db => db.BookingNotes.Where(x => x.BookingId == bookingId).ToList()), x => x.Note == "Generate ticket tried without payment");
        }
    }
}
