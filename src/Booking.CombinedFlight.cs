/*
 * Books combined departure-and-return domestic flights, issues their tickets, and reports the
 * results to an external CRM over HTTP. BookCombinedFlight fare-quotes each leg through
 * ProcessTBOBooking and saves both legs' history under one random transaction id. It then hands
 * both legs to MakePaymentForCombinedBooking. GenerateTBOTicketDomestic later receives an
 * encrypted token, books every stored leg, and records one round-trip transaction holding both
 * PNRs. It then runs the CRM push and the confirmation or failure mail in the background. The CRM
 * methods build bracketed query keys whose values go through UrlValue; the domestic variant sends
 * them by GET and the other by form POST.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Stripe;
using ServiceUtility.Services;
using ServiceUtility;
using Microsoft.Extensions.Configuration;
using ServiceUtility.DTO;
using Zop.GDS.TBO.Entities.FareQuote;
using Newtonsoft.Json;
using ServiceUtility.Helpers;
using CoreDbUtility.CRMAPIModel;
using Stripe.Radar;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using PuppeteerSharp;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Net.Http;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        /// <summary>
        /// Builds one CRM request for a round trip. Each comma-separated PNR gets a pnr[i] block,
        /// and every passenger of that leg gets a booking[index] block. index keeps counting across
        /// legs, so the second leg's passengers continue after the first leg's. Returns true only
        /// on a success status. Any exception, such as an unparsable date, an empty trip list or a
        /// missing fare row, is logged and gives false.
        /// </summary>
        private async Task<bool> SendDataToCRMNewDomestic(BookingRequest model, BookingRequest returnFlight, long transactionId, string pnrs)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var process = GetProcess(model.PortalID);
                    // The base address comes from the CRMDataBaseURL setting, and the process code
                    // comes from GetProcess.
                    StringBuilder urls = new StringBuilder(_config.GetSection("CRMDataBaseURL").Value + "crm/api.php?process=" + process);
                    // Status is 10 when any PNR text was passed, otherwise 0.
                    urls.Append($"&status={(!string.IsNullOrEmpty(pnrs) ? 10 : 0)}");

                    // The receipt fields are added only when a CRM id exists. Each value is
                    // escaped through UrlValue, so amounts and references cannot break the query.
                    if (!string.IsNullOrEmpty(model.CRMId))
                    {
                        urls.Append($"&crm_id={UrlValue(model.CRMId)}");
                        urls.Append($"&recipt[enq_id]={UrlValue(model.CRMId)}");
                        urls.Append($"&recipt[currency]={UrlValue(model.Contract.ChargedCurrency)}");
                        urls.Append($"&recipt[amount]={UrlValue(model.Contract.TotalPrice)}");
                        urls.Append($"&recipt[pmt_refer_no]={UrlValue(model.PaymentId)}");
                        urls.Append($"&recipt[rems]=APPROVED");
                    }
                    // The PNR and passenger blocks are written only for a positive transaction id.
                    // pnrs is split here without a null check, so it must be non-null in that
                    // case.
                    if (transactionId > 0)
                    {
                        // For "AB12CD,EF34GH" the loop runs twice. i=0 reads the departure request
                        // and i=1 reads the return request.
                        var pnr = pnrs.Split(',');
                        int i = 0;
                        int index = 0;
                        foreach (var ps in pnr) // pnr loop
                        {
                            if (i > 0)
                            {
                                // Reassigning the parameter makes every PNR after the first use
                                // the return leg's contract and passengers.
                                model = returnFlight;
                            }
                            // from is the first flight's origin and to is the last flight's
                            // destination of the first trip, so a connecting itinerary is reported
                            // as a single origin and destination pair.
                            var from = model.Contract.Trips[0].ListOfFlight[0].FromCode;
                            var to = model.Contract.Trips[0].ListOfFlight[model.Contract.Trips[0].ListOfFlight.Count - 1].ToCode;
                            // The booking date is the server's local date, not the travel date.
                            urls.Append($"&pnr[{i}][dated]={DateTime.Now.ToString("yyyy-MM-dd")}");
                            urls.Append($"&pnr[{i}][from]={UrlValue(from)}");
                            urls.Append($"&pnr[{i}][to]={UrlValue(to)}");
                            // DateTime.Parse uses the current culture and throws on bad input. The
                            // Replace turns a culture's '-' date separator into '/', so 5 March
                            // 2025 is always sent as 05/03/2025.
                            urls.Append($"&pnr[{i}][depart]={DateTime.Parse(model.Contract.Trips[0].ListOfFlight[0].DepartureDate).ToString("dd/MM/yyyy").Replace("-", "/")}");
                            // The return date is left empty when the contract has a single trip.
                            urls.Append($"&pnr[{i}][return]={(model.Contract.Trips.Count() > 1 ? DateTime.Parse(model.Contract.Trips[1].ListOfFlight[0].DepartureDate).ToString("dd/MM/yyyy").Replace("-", "/") : "")}");
                            urls.Append($"&pnr[{i}][pnr]={UrlValue(ps)}");
                            urls.Append($"&pnr[{i}][supplier]=TBO");
                            // The marketing carrier is used, falling back to the operating carrier
                            // when it is null.
                            urls.Append($"&pnr[{i}][airline]={UrlValue(model.Contract.Trips[0].ListOfFlight[0].MarketingCarrier ?? model.Contract.Trips[0].ListOfFlight[0].OperatingCarrier)}");
                            urls.Append($"&pnr[{i}][cabin]={UrlValue(GetCabinByCode(model.Contract.Trips[0].ListOfFlight[0].ClassOfService))}");

                            foreach (var passenger in model.PaymentDetail.Passangers)
                            {
                                // The first fare row with the passenger's type is used. If no row
                                // matches, priceDetail is null and the gross amount line throws,
                                // which ends in false.
                                var priceDetail = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == passenger.paxType);
                                var dob = new DateTime();
                                // If the date of birth does not parse, dob stays at DateTime's
                                // default, and ddMMMyy renders it as 01Jan01.
                                DateTime.TryParse(passenger.DOB, out dob);
                                // Only the first name is sent here, whereas SendDataToCRMNew sends
                                // the full name.
                                urls.Append($"&booking[{index}][pax_name]={UrlValue(passenger.FirstName)}");
                                urls.Append($"&booking[{index}][pax_type]=" + (passenger.paxType == PaxType.Infant ? "Infant" : passenger.paxType.ToString()));
                                urls.Append($"&booking[{index}][dob]=" + dob.ToString("ddMMMyy"));
                                urls.Append($"&booking[{index}][pnr]={UrlValue(ps)}");
                                // The fare total is split evenly per passenger, so 300 for a row
                                // covering 3 passengers gives 100 each.
                                urls.Append($"&booking[{index}][gross_amt]={UrlValue(priceDetail.TotalFareAmount / priceDetail.NOOFPax)}");
                                index++;
                            }
                            i++;
                        }
                    }

                    // The whole payload travels in the GET query. The CRM's reply is logged only
                    // when the status is a success; otherwise the method falls through to false.
                    using (HttpResponseMessage res = await client.GetAsync(urls.ToString()))
                    using (HttpContent content = res.Content)
                    {
                        var data = await content.ReadAsStringAsync();
                        if (res.IsSuccessStatusCode)
                        {
                            _logger.LogInformation("Domestic data sent to CRM and data returned from CRM is: " + data);
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in sending data to CRM, Error: " + ex.Message + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Maps portal ids to CRM process codes. Ids 91, 93, 95, 96 and 97 get their own codes,
        /// while 50 and any unlisted id both yield "8".
        /// </summary>
        private string GetProcess(int portalId)
        {
            var process = "8";
            switch (portalId)
            {
                case 91:
                    process = "1";
                    break;
                case 93:
                    process = "2";
                    break;
                case 95:
                    process = "4";
                    break;
                case 96:
                    process = "5";
                    break;
                case 97:
                    process = "7";
                    break;
                case 50:
                    process = "8";
                    break;
            }

            return process;
        }

        /// <summary>
        /// Returns an empty string for null or for an empty ToString result, and otherwise escapes
        /// the text. For example, "A B&amp;C" becomes "A%20B%26C", so values cannot add or split
        /// query fields.
        /// </summary>
        private static string UrlValue(object value)
        {
            var text = value?.ToString();
            return string.IsNullOrEmpty(text) ? string.Empty : Uri.EscapeDataString(text);
        }

        // Posts the url's query as a form body, so that card data is kept out of the url.
        private static Task<HttpResponseMessage> PostQueryAsForm(HttpClient client, string url)
        {
            // Splits only at the first '?'. The already escaped query becomes the form body
            // unchanged and the path becomes the POST target. A url with no '?' makes parts[1]
            // throw.
            var parts = url.Split('?', 2);
            return client.PostAsync(parts[0], new StringContent(parts[1], Encoding.UTF8, "application/x-www-form-urlencoded"));
        }

        //Ticket Generate
        [HttpPost]
        [Route("process-tbo-domestic-ticket")]

        public object GenerateTBOTicketDomestic(string id)
        {
            // Base64 '+' characters arrive as spaces when the token travels in a url, so they are
            // restored before decrypting.
            id = id.Replace(" ", "+");
            // The decrypted text must look like transactionId_portalId_crmId. These lines run
            // before the try, so a bad token throws out of the action instead of returning null.
            var decryptedString = DecryptStringAES.DecryptByAES(id).Split('_');
            var transactionId = decryptedString[0];
            var portalId = decryptedString[1];
            var crmId = decryptedString[2];
            _portalReferer = Request.Headers["referer"].ToString(); // the mails run after the response, when the request is gone
            var combinedBookingResponse = new CombinedBookingResponse();
            try
            {

                // Returns the stored legs of this transaction. A null or empty result skips all
                // work and returns an empty CombinedBookingResponse.
                var transactions = _superFaresService.UpdateDomesticPaymentStatus(transactionId);
                if (transactions != null && transactions.Count > 0)
                {
                    BookedFlightDetails departureBookingResponse = new BookedFlightDetails();
                    BookedFlightDetails returnBookingResponse = new BookedFlightDetails();
                    var index = 0;
                    var bookingRequest = new BookingRequest();
                    var returnBookingRequest = new BookingRequest();

                    // The first row is treated as the departure leg and every later row as the
                    // return leg, so with more than two rows the last one wins.
                    foreach (var transaction in transactions)
                    {
                        if (index == 0)
                        {
                            bookingRequest = JsonConvert.DeserializeObject<BookingRequest>(transaction.BookingRequest);
                            // ProcessTBOBooking takes the stored fare quote and request JSON and
                            // returns the booked details, including the PNR.
                            departureBookingResponse = ProcessTBOBooking(transaction.FareQuoteResponse, transaction.BookingRequest, transactionId);
                        }
                        else
                        {
                            returnBookingRequest = JsonConvert.DeserializeObject<BookingRequest>(transaction.BookingRequest);
                            returnBookingResponse = ProcessTBOBooking(transaction.FareQuoteResponse, transaction.BookingRequest, transactionId);
                        }
                        index++;
                    }

                    // A ticket is recorded only when both legs got a PNR. One successful leg alone
                    // is handled as a failure and triggers the failure mail.
                    if (departureBookingResponse != null && !string.IsNullOrEmpty(departureBookingResponse.PNR) && returnBookingResponse != null && !string.IsNullOrEmpty(returnBookingResponse.PNR))
                    {
                        // A single transaction is stored with "PNR1,PNR2" and the round-trip PNR
                        // type, built from the departure request.
                        var transactionID = _superFaresService.InsertTransaction(bookingRequest, string.Format("{0},{1}", departureBookingResponse.PNR, returnBookingResponse.PNR), PNRType.ROUNDPNR.ToString());

                        if (transactionID > 0)
                        {
                            // Both responses carry the same booking id. Each response gets its own
                            // leg's contract, but both take the passenger list from the departure
                            // request.
                            departureBookingResponse.BookingId = transactionID;
                            departureBookingResponse.Contract = bookingRequest.Contract;
                            departureBookingResponse.Passangers = bookingRequest.PaymentDetail.Passangers;

                            returnBookingResponse.BookingId = transactionID;
                            returnBookingResponse.Contract = returnBookingRequest.Contract;
                            returnBookingResponse.Passangers = bookingRequest.PaymentDetail.Passangers;


                            combinedBookingResponse.DepartureFlight = departureBookingResponse;
                            combinedBookingResponse.ReturnFlight = returnBookingResponse;
                            // A fresh copy is deserialized, so setting CRMId and PaymentId does
                            // not change bookingRequest, which the mail uses.
                            var requestData = JsonConvert.DeserializeObject<BookingRequest>(transactions[0].BookingRequest);
                            requestData.CRMId = crmId;
                            // The transaction string from the token becomes the payment reference
                            // sent to the CRM.
                            requestData.PaymentId = transactionId;

                            // This work runs after the response has been returned. transactions[1]
                            // exists here because a return PNR was produced, which needs a second
                            // row.
                            Task.Run(() =>
                            {
                                SendDataToCRMNewDomestic(requestData, JsonConvert.DeserializeObject<BookingRequest>(transactions[1].BookingRequest), transactionID, string.Format("{0},{1}", departureBookingResponse.PNR, returnBookingResponse.PNR));// sending data to crm

                                sendEmailDomestic(bookingRequest, returnBookingRequest, departureBookingResponse.PNR, returnBookingResponse.PNR,
                                    transactionID, departureBookingResponse.ItinaryPassanger.Passenger, returnBookingResponse.ItinaryPassanger.Passenger
                                    );
                            });
                        }
                        else
                        {
                            // A non-positive id from InsertTransaction is treated as a failed
                            // booking and mailed as such.
                            Task.Run(() =>
                            {
                                sendEmailFailedDomestic(bookingRequest, returnBookingRequest, crmId, transactionId);
                            });
                        }
                    }
                    else
                    {
                        Task.Run(() =>
                        {
                            sendEmailFailedDomestic(bookingRequest, returnBookingRequest, crmId, transactionId);
                        });
                    }
                }


                // On partial or no data the caller gets an empty combined response; the failure is
                // only signalled by mail.
                return combinedBookingResponse;
            }
            catch (Exception e)
            {
                // The error is logged at information level and the caller receives null.
                _logger.LogInformation("Ticket generation failed with Error : " + e.Message + " on TransactionID :" + transactionId + " and Portal " + portalId);
                return null;
            }
        }

        /// <summary>
        /// Quotes both legs, stores them under one shared transaction id and starts payment. It
        /// returns null when the referer is not the single accepted site root or when quoting
        /// blocks the booking.
        /// </summary>
        [HttpPost]
        [Route("BookCombinedFlight")]
        public async Task<object> BookCombinedFlight([FromBody] CombinedBookingRequest model)
        {
            string url = HttpContext.Request.Headers["referer"];

            // The comparison is exact, including scheme and trailing slash. Any other referer is
            // logged and mailed as an error.
            if (url != "https://www.prirono.com/")
            {
                string message = "Error => BookCombinedFlight => Referer not matched : Someone tried to hack the generate ticket method : Referer = " + url;
                _logger.LogError(message);

                _emailSender.SendErrorMail(message, "");
                return null;
            }

            var departureFlight = model.DepartureFlight;
            var returnFlight = model.ReturnFlight;

            // Starts blocked. A successful departure quote unblocks it, and a failed return quote
            // blocks it again. A departure quote plus no return TraceId still proceeds, while a
            // missing or failed departure quote always stops.
            bool airticketStatus = true;
            FareQuoteResponse responsefareQuote1 = null;
            BookedFlightDetails responsebookFlight1 = null;
            FareQuoteResponse responsefareQuote2 = null;
            BookedFlightDetails responsebookFlight2 = null;

            // Drops the trailing slash before extracting the domain, which is matched
            // case-insensitively against each portal's host.
            url = url.Substring(0, url.Length - 1);
            var domain = HelperFunctions.GetDomain(url).ToLower().Trim();
            var result = PortalSettings.Instance.Portals.FirstOrDefault(x => x.HostAddress.ToLower().Trim() == domain);

            if (departureFlight != null && !string.IsNullOrEmpty(model.DepartureFlight.TraceId))
            {
                // This overload takes only the request and returns a fare quote, or null on
                // failure.
                responsefareQuote1 = ProcessTBOBooking(model.DepartureFlight);
                if (responsefareQuote1 != null)
                {
                    airticketStatus = false;
                }
            }
            if (returnFlight != null && !string.IsNullOrEmpty(model.ReturnFlight.TraceId))
            {
                responsefareQuote2 = ProcessTBOBooking(model.ReturnFlight);

                if (responsefareQuote2 == null)
                {
                    airticketStatus = true;
                }
            }
            if (airticketStatus == false)
            {
                // Get Unique transaction ID 
                string transactionId = string.Empty;
                // Sixteen random bytes plus the local time string are hashed, and the first 20
                // characters become the id shared by both legs.
                var randomBytes = new byte[16];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(randomBytes);
                }
                var hashedValue = Generatehash512(Convert.ToBase64String(randomBytes) + DateTime.Now.ToString());
                transactionId = hashedValue.Substring(0, 20);

                // Each leg is saved with its request JSON, its quote JSON or null, and a flag
                // telling whether the quote succeeded.
                _superFaresService.SaveDomesticBookingHistory(model.DepartureFlight, transactionId, JsonConvert.SerializeObject(model.DepartureFlight), responsefareQuote1 != null ? JsonConvert.SerializeObject(responsefareQuote1) : null, responsebookFlight1 != null ? JsonConvert.SerializeObject(responsebookFlight1) : null, result.PortalId, responsefareQuote1 != null);
                _superFaresService.SaveDomesticBookingHistory(model.ReturnFlight, transactionId, JsonConvert.SerializeObject(model.ReturnFlight), responsefareQuote2 != null ? JsonConvert.SerializeObject(responsefareQuote2) : null, responsebookFlight2 != null ? JsonConvert.SerializeObject(responsebookFlight2) : null, result.PortalId, responsefareQuote2 != null);
                // Payment receives both legs, the shared transaction id and the portal id matched
                // from the referer.
                return await MakePaymentForCombinedBooking(departureFlight, returnFlight, transactionId, result.PortalId);
            }
            return null;
        }
        /// <summary>
        /// Converts a passenger type to the type the supplier expects: Child becomes Adult, Infant
        /// becomes Child, and any other value passes through unchanged.
        /// </summary>
        private int GetActualPaxTypeAsPerTBO(int paxType)
        {
            if (paxType == (int)PaxType.Child)
            {
                return (int)PaxType.Adult;
            }
            else if (paxType == (int)PaxType.Infant)
            {
                return (int)PaxType.Child;
            }
            return paxType;
        }

        /// <summary>
        /// Looks up the portal from the request's referer, or returns -1 when no host matches. The
        /// referer must be non-empty, because its last character is cut off.
        /// </summary>
        private int GetCurrentPortalId()
        {
            string url = HttpContext.Request.Headers["referer"];
            url = url.Substring(0, url.Length - 1);

            var domain = HelperFunctions.GetDomain(url).ToLower().Trim();
            var portalDetails = PortalSettings.Instance.Portals.FirstOrDefault(x => x.HostAddress.ToLower().Trim() == domain);

            if (portalDetails != null)
            {
                return portalDetails.PortalId;
            }
            return -1;
        }

        /// <summary>
        /// Fills PortalID from the referer when it is not positive, asks the CRM service to create
        /// a booking id, and returns it as text. On failure it returns an empty string.
        /// </summary>
        [Route("Generate-CrmId")]
        [HttpPost]
        public async Task<string> GenerateCRMId(BookingRequest model)
        {
            try
            {
                int response;

                if (model.PortalID <= 0)
                {
                    string url = HttpContext.Request.Headers["referer"];
                    url = url.Substring(0, url.Length - 1);
                    var domain = HelperFunctions.GetDomain(url).ToLower().Trim();
                    var result = PortalSettings.Instance.Portals.FirstOrDefault(x => x.HostAddress.ToLower().Trim() == domain);
                    model.PortalID = result.PortalId;
                }

                response = await _crmService.CreateBookingIdWithContactInformation(model);

                return response.ToString();
            }
            catch (Exception ex)
            {
                // Card details are cleared before the model is serialized into the log, so card
                // data is not written out.
                if (model?.PaymentDetail != null)
                {
                    model.PaymentDetail.CardDetails = null;
                }
                _logger.LogInformation("Data trying to send is =>" + JsonConvert.SerializeObject(model) + " ");
                _logger.LogError("GenerateCRMId=> Error in sending data to CRM, Error: " + ex.Message + ex.StackTrace);
                return string.Empty;
            }
        }

        /// <summary>
        /// AES-CBC encryption of UTF-8 text with a Base64 key and IV, returning Base64. The key
        /// must decode to 16, 24 or 32 bytes and the IV to 16 bytes, or the setters throw.
        /// </summary>
        public string Encrypt(string text, string IV, string key)
        {
            var aes = CreateCipher(key);

            aes.IV = Convert.FromBase64String(IV);

            ICryptoTransform encryptor = aes.CreateEncryptor();

            byte[] textAsBytes = System.Text.Encoding.UTF8.GetBytes(text);

            byte[] resultArray = encryptor.TransformFinalBlock(textAsBytes, 0, textAsBytes.Length);

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// The reverse of Encrypt. It needs the same key and IV, and the input must be Base64 of
        /// whole AES blocks.
        /// </summary>
        public string Decrypt(string encryptedText, string IV, string key)
        {
            var aes = CreateCipher(key);

            aes.IV = Convert.FromBase64String(IV);

            ICryptoTransform decryptor = aes.CreateDecryptor();

            byte[] encryptedTextAsBytes = Convert.FromBase64String(encryptedText);

            byte[] resultArray = decryptor.TransformFinalBlock(encryptedTextAsBytes, 0, encryptedTextAsBytes.Length);

            return System.Text.Encoding.UTF8.GetString(resultArray);

        }

        /// <summary>
        /// Encrypt and Decrypt share this mode and ISO10126 padding, so text from one can be read
        /// only with matching settings.
        /// </summary>
        private Aes CreateCipher(string keyBase64)
        {
            Aes cipher = Aes.Create();

            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.ISO10126;
            cipher.Key = Convert.FromBase64String(keyBase64);

            return cipher;
        }

        [HttpGet("Generate-Report/{id:long}")]
        public async Task<ActionResult> DownloadFile(long id)
        {
            // Returns the stored report bytes for the booking, or null when there are none.
            var response = this._superFaresService.GetBookingReport(id);

            if (response == null)
            {
                // A missing report still answers with status 200 and a false body.
                return Ok(false);
            }

            return File(response, "application/octet-stream", "Transaction.pdf");
        }

        /// <summary>
        /// The single-PNR CRM push. It sends full passenger names, a receipt block for portal 50 or
        /// a card block otherwise, and posts the fields as a form body. On success with a PNR it
        /// also sends the confirmation mail.
        /// </summary>
        private async Task<bool> SendDataToCRMNew(BookingRequest model, long transactionId, string pnr)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var process = GetProcess(model.PortalID);
                    // The CRM endpoint is written inline here instead of being read from the
                    // CRMDataBaseURL setting.
                    StringBuilder urls = new StringBuilder("https://www.selnovio.com/crm/api.php?process=" + process);
                    // Status is 8 when a PNR was passed, otherwise 0.
                    urls.Append($"&status={(!string.IsNullOrEmpty(pnr) ? 8 : 0)}");
                    urls.Append($"&crm_id={UrlValue(model.CRMId)}");

                    // With a non-positive transaction id only the process, status and CRM id are
                    // sent.
                    if (transactionId > 0)
                    {

                        _logger.LogInformation(string.Format("Trip count for PNR :{0} is {1}", pnr, model.Contract.Trips.Count));

                        int index = 0;
                        var from = model.Contract.Trips[0].ListOfFlight[0].FromCode;
                        var to = model.Contract.Trips[0].ListOfFlight[model.Contract.Trips[0].ListOfFlight.Count - 1].ToCode;
                        urls.Append($"&pnr[dated]={DateTime.Now.ToString("yyyy-MM-dd")}");
                        urls.Append($"&pnr[from]={UrlValue(from)}");
                        urls.Append($"&pnr[to]={UrlValue(to)}");
                        // departeddate is already a DateTime here, so nothing is parsed; the
                        // Replace only normalizes the separator.
                        urls.Append($"&pnr[depart]={model.Contract.Trips[0].ListOfFlight[0].departeddate.ToString("dd/MM/yyyy").Replace("-", "/")}");
                        urls.Append($"&pnr[return]={(model.Contract.Trips.Count() > 1 ? model.Contract.Trips[1].ListOfFlight[0].departeddate.ToString("dd/MM/yyyy").Replace("-", "/") : "")}");
                        urls.Append($"&pnr[pnr]={UrlValue(pnr)}");
                        urls.Append($"&pnr[supplier]={UrlValue(model.Contract.Supplier)}");
                        urls.Append($"&pnr[airline]={UrlValue(model.Contract.Trips[0].ListOfFlight[0].MarketingCarrier ?? model.Contract.Trips[0].ListOfFlight[0].OperatingCarrier)}");
                        urls.Append($"&pnr[cabin]={UrlValue(GetCabinByCode(model.Contract.Trips[0].ListOfFlight[0].ClassOfService))}");

                        _logger.LogInformation("Preparing Passangers Detail ");
                        foreach (var passenger in model.PaymentDetail.Passangers)
                        {
                            var dob = new DateTime();
                            DateTime.TryParse(passenger.DOB, out dob);
                            // The name is joined with a middle name only when one is present, e.g.
                            // "Ana Maria Lopez" or "Ana Lopez".
                            urls.Append(string.Format("&booking[{0}][pax_name]={1}", index, UrlValue(passenger.FirstName + " " + (!string.IsNullOrWhiteSpace(passenger.MiddleName) ? passenger.MiddleName + " " : "") + passenger.LastName)));
                            urls.Append(string.Format("&booking[{0}][pax_type]=", index) + (passenger.paxType == PaxType.Infant ? "Infant" : passenger.paxType.ToString()));
                            urls.Append(string.Format("&booking[{0}][dob]=", index) + dob.ToString("ddMMMyy"));
                            var priceDetail = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == passenger.paxType);
                            urls.Append(string.Format("&booking[{0}][gross_amt]={1}", index, UrlValue(priceDetail.TotalFareAmount / priceDetail.NOOFPax)));
                            urls.Append(string.Format("&booking[{0}][pnr]={1}", index, UrlValue(pnr)));
                            index++;

                        }

                        // Portal 50 gets a receipt with pmt_src=1, while every other portal gets
                        // the card and billing block.
                        if (model.PortalID == 50)
                        {
                            urls.Append($"&receipt[enq_id]={UrlValue(model.CRMId)}");
                            urls.Append($"&receipt[amount]={UrlValue(model.Contract.TotalPrice)}");
                            urls.Append($"&receipt[currency]={UrlValue(model.Contract.ChargedCurrency)}");
                            urls.Append($"&receipt[pmt_refer_no]={UrlValue(model.PaymentId)}");
                            urls.Append($"&receipt[rems]=Approved");
                            urls.Append("&receipt[pmt_src]=1");
                            _logger.LogInformation("Receipt data submitted");
                        }

                        else
                        {
                            // An expiry of "07/27" becomes "2027-07". A non-blank value without
                            // '/' throws, and so do missing card details; either way the result is
                            // false.
                            string exp = model.PaymentDetail.CardDetails.EXPDate;
                            string cardDate = string.Empty;
                            if (!string.IsNullOrWhiteSpace(exp))
                            {
                                var dateArray = exp.Split('/');
                                cardDate = string.Format("{0}-{1}", "20" + dateArray[1], dateArray[0]);
                            }

                            urls.Append($"&card[amount]={UrlValue(model.Contract.TotalPrice)}");
                            urls.Append($"&card[card_no]={UrlValue(model.PaymentDetail.CardDetails.CardNo)}");
                            urls.Append($"&card[expiry]={UrlValue(cardDate)}");//(YYYY-MM)
                            urls.Append($"&card[cvv]={UrlValue(model.PaymentDetail.CardDetails.CVV)}");
                            urls.Append($"&card[add][cardholdername]={UrlValue(model.PaymentDetail.CardDetails.CardHolderName)}");
                            urls.Append($"&card[add][city]={UrlValue(model.PaymentDetail.BillingDetails.City)}");
                            urls.Append($"&card[add][state]={UrlValue(model.PaymentDetail.BillingDetails.State)}");
                            urls.Append($"&card[add][zip]={UrlValue(model.PaymentDetail.BillingDetails.Zip)}");
                            urls.Append($"&card[add][country]={UrlValue(model.PaymentDetail.BillingDetails.CountryCode)}");
                            urls.Append($"&card[add][street]={UrlValue(model.PaymentDetail.BillingDetails.Street)}");
                            _logger.LogInformation("Card detail submitted");

                        }


                    }


                    // The CRM accepts the same bracketed fields as a form POST here.
                    using (HttpResponseMessage res = await PostQueryAsForm(client, urls.ToString()))
                    using (HttpContent content = res.Content)
                    {
                        var data = await content.ReadAsStringAsync();
                        if (res.IsSuccessStatusCode)
                        {
                            if (!string.IsNullOrEmpty(pnr))
                            {
                                // The confirmation mail is sent only after the CRM accepted the
                                // data and a PNR exists.
                                sendEmail(model, pnr, model.CRMId, 0);
                            }
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in sending data to CRM, Error: " + ex.Message + ex.StackTrace);
                return false;
            }
        }
    }
}
