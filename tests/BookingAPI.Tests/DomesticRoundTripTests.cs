/*
 * Books a two-leg domestic round trip through BookCombinedFlight with the Prirono referer, then
 * tickets it and checks the PNRs, saved rows, mails and CRM calls. Book returns the decrypted
 * payment payload and the encrypted id taken from its success url. That id is what Ticket posts,
 * and its decrypted parts are the transaction id, the portal and the CRM id, in that order. Mails
 * and the ticket report are polled for up to a minute. The CRM form numbers passengers across both
 * legs: with three passengers per leg, entries 0 to 2 belong to the outbound leg and 3 to 5 to the
 * return.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ServiceUtility.Helpers;
using Xunit;

namespace BookingAPI.Tests
{
    [Collection("api")]
    public class DomesticRoundTripTests
    {
        /// <summary>
        /// The referer that gives portal 50, as the first test's decrypted id shows.
        /// </summary>
        private const string Prirono = "https://www.prirono.com/";
        private readonly ApiFixture _api;

        public DomesticRoundTripTests(ApiFixture api) => _api = api;

        /// <summary>
        /// Each leg's fares add up to its price: 9000 for two adults plus 3500 for one child gives
        /// 12500. A null trace id marks a leg that should get no fare quote.
        /// </summary>
        private static object Leg(string from, string to, string date, string traceId, string email) => new
        {
            traceId,
            resultIndex = from + to,
            contract = new
            {
                trips = new[] { new { totalTripTime = "135", listOfFlight = new[] { new { airportFromCity = from + " City", fromCode = from, fromAirportName = from + " Intl", departureDate = date, departureTime = "0830", airportToCity = to + " City", toCode = to, toAirportName = to + " Intl", arrivalDate = date, arrivalTime = "1045", marketingCarrier = "6E", airlineName = "Test Air", flightNumber = "6E-" + from, classOfService = "Y" } } } },
                fareDetails = new[] { new { paxType = 0, totalFareAmount = 9000, noofPax = 2 }, new { paxType = 1, totalFareAmount = 3500, noofPax = 1 } },
                totalPrice = 12500, chargedCurrency = "INR", totalTravelTime = "135"
            },
            paymentDetail = new
            {
                passangers = new[] { ("Asha", 0, "1985-04-02"), ("Vikram", 0, "1983-09-11"), ("Meera", 1, "2016-06-20") }.Select(p => new { firstName = p.Item1, lastName = "Rao", paxType = p.Item2, dob = p.Item3, paxTitle = "Mx" }),
                billingDetails = new { contactDetail = new { email, contactNo = "9812345678" }, city = "Pune", countryCode = "IN" }
            }
        };

        // Books both legs and answers the decrypted payload and the id of its success url.
        private async Task<(JObject payload, string id)> Book(string email, bool quoteReturn = true)
        {
            // The return leg's trace id is left null when quoteReturn is false.
            var response = await _api.Client(Prirono).PostAsync("api/Booking/BookCombinedFlight", ApiFixture.Json(new { departureFlight = Leg("DEL", "BOM", "2027-03-10", "DEL-" + email, email), returnFlight = Leg("BOM", "DEL", "2027-03-17", quoteReturn ? "BOM-" + email : null, email) }));
            // The whole answer body is ciphertext; once decrypted, it is the JSON payment form.
            var payload = JObject.Parse(DecryptStringAES.DecryptByAES(await response.Content.ReadAsStringAsync()));
            var successUrl = DecryptStringAES.DecryptByAES((string)payload["optionalparam1"]);
            // Takes the text between ?id= and the next &, which is the id that
            // process-tbo-domestic-ticket expects.
            return (payload, successUrl.Split("?id=")[1].Split('&')[0]);
        }

        private async Task<JObject> Ticket(string id)
        {
            var response = await _api.Client(Prirono).PostAsync("api/Booking/process-tbo-domestic-ticket?id=" + Uri.EscapeDataString(id), null);
            var text = await response.Content.ReadAsStringAsync();
            // Answers that are not a JSON object come back as null.
            return text.StartsWith("{") ? JObject.Parse(text) : null;
        }

        private async Task<string[]> MailsTo(string email, int count)
        {
            // Up to 120 rounds of 500 ms, about a minute, until at least count mails contain the
            // text.
            for (var i = 0; i < 120 && _api.Mails().Count(x => x.Contains(email)) < count; i++)
            {
                await Task.Delay(500);
            }
            return _api.Mails().Where(x => x.Contains(email)).ToArray();
        }

        [Fact]
        public async Task BookCombinedFlight_saves_both_legs_and_answers_the_payment_payload()
        {
            var (payload, id) = await Book("book@rt.example");

            // Two legs at 12500 each give 25000.
            Assert.Equal(25000m, (decimal)payload["amount"]);
            // The id decrypts to underscore-separated parts, starting with the transaction id and
            // then the portal.
            var parts = DecryptStringAES.DecryptByAES(id).Split('_');
            Assert.Equal((string)payload["txnid"], parts[0]);
            Assert.Equal("50", parts[1]);
            // Both legs share the one transaction id, with one row per leg.
            var legs = _api.Db(db => db.DomesticPaymentTransactions.Where(x => x.TransactionId == parts[0]).ToList());
            Assert.Equal(2, legs.Count);
            Assert.All(legs, x => Assert.True(x.IsFareQuoteSuccess));
        }

        [Fact]
        public async Task BookCombinedFlight_whose_return_leg_gets_no_fare_quote_takes_no_payment()
        {
            // TBO quotes no leg without passengers.
            var returnLeg = JObject.FromObject(Leg("BOM", "DEL", "2027-03-17", "BOM-noquote@rt.example", "noquote@rt.example"));
            returnLeg["paymentDetail"]["passangers"] = new JArray();

            var response = await _api.Client(Prirono).PostAsync("api/Booking/BookCombinedFlight", ApiFixture.Json(new { departureFlight = Leg("DEL", "BOM", "2027-03-10", "DEL-noquote@rt.example", "noquote@rt.example"), returnFlight = returnLeg }));

            // With one leg unquoted, the action answers 204 instead of a payment payload.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }

        [Fact]
        public async Task BookCombinedFlight_from_another_referer_answers_no_content()
        {
            // Only a departure leg is sent, and this referer still gets 204.
            var response = await _api.Client("https://www.selnovio.example/").PostAsync("api/Booking/BookCombinedFlight", ApiFixture.Json(new { departureFlight = Leg("DEL", "BOM", "2027-03-10", "T1", "x@rt.example") }));

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        }

        [Fact]
        public async Task Ticketing_answers_both_pnrs_mails_the_ticket_and_sends_the_crm_data()
        {
            var (_, id) = await Book("ticket@rt.example");

            var result = await Ticket(id);

            // Each leg answers its own PNR.
            var pnrs = new[] { (string)result["departureFlight"]["pnr"], (string)result["returnFlight"]["pnr"] };
            Assert.All(pnrs, pnr => Assert.False(string.IsNullOrEmpty(pnr)));
            // The departure leg's bookingId is the key of the round-trip transaction row, and that
            // row keeps both PNRs joined by a comma.
            var transaction = _api.Db(db => db.RoundTripTransactions.Find((long)result["departureFlight"]["bookingId"]));
            Assert.Equal(string.Join(",", pnrs), transaction.Pnrs);
            // The first PNR appears in the mail text. Two mails are expected, one to the customer
            // and one to a second address.
            var mails = await MailsTo("Live Booking PNR " + pnrs[0], 2);
            Assert.Contains(mails, x => x.Contains("To: ticket@rt.example"));
            Assert.Contains(mails, x => x.Contains("ops.one@ticketagency.example"));
            Assert.All(mails, x => Assert.Contains("application/pdf", x));
            // Each leg's PNR under its own keys, and the passengers of both legs.
            Assert.Contains(ExternalHosts.Program.CrmCalls, x => x.Contains("pnr[0][pnr]=" + pnrs[0]) && x.Contains("pnr[1][pnr]=" + pnrs[1]) && x.Contains("booking[2][gross_amt]=3500") && x.Contains("booking[5][pnr]=" + pnrs[1]));
        }

        [Fact]
        public async Task A_leg_without_a_fare_quote_gets_no_pnr_and_the_failed_mails_go()
        {
            // The return leg gets no trace id, so it has no fare quote.
            var (_, id) = await Book("failed@rt.example", quoteReturn: false);

            // Without a fare quote there is no PNR, and the departure leg is null in the answer.
            Assert.Null((string)(await Ticket(id))["departureFlight"]);

            // The third decrypted part is the CRM id that the failure mail names.
            var crmId = DecryptStringAES.DecryptByAES(id).Split('_')[2];
            Assert.Contains(await MailsTo("To: failed@rt.example", 1), x => x.Contains("Subject: Flight Booking Failed"));
            Assert.Contains(await MailsTo($"CRMID-{crmId} (TBO)", 1), x => x.Contains("application/pdf"));
        }

        [Fact]
        public async Task Generate_report_downloads_the_saved_ticket_pdf()
        {
            var (_, id) = await Book("report@rt.example");
            var transactionId = (long)(await Ticket(id))["departureFlight"]["bookingId"];
            // Polls up to a minute until the ticket PDF has been stored in the Report column.
            for (var i = 0; i < 120 && _api.Db(db => db.RoundTripTransactions.Find(transactionId).Report) == null; i++)
            {
                await Task.Delay(500);
            }

            var report = await _api.Client().GetByteArrayAsync($"api/Booking/Generate-Report/{transactionId}");
            var unknown = await _api.Client().GetStringAsync("api/Booking/Generate-Report/987654");

            // A PDF file starts with %PDF; an unknown transaction answers the text false.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(report, 0, 4));
            Assert.Equal("false", unknown);
        }
    }
}
