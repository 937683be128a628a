/*
 * Builds and sends booking emails and talks to the CRM over HTTP for the Booking controller.
 * sendFailedEmail and sendEmail load HTML templates from wwwroot/EmailTemplates under the content
 * root and replace curly-brace placeholders with values from the BookingRequest. They hand the
 * result to _emailSender and return false instead of throwing when any step fails.
 * MakeAuthorizePayment first gets a CRM id, then sends card and billing fields as an escaped query
 * to a charge endpoint and turns an approved reply into an AES-encrypted token. GenerateCRMIdTRV
 * sends trip and contact fields to a CRM endpoint and returns the reply body as the id.
 * CreateBookingRequest resolves the portal and stamps vendor data onto the contract, and
 * EncodeQueryValue escapes every variable query value built here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ServiceUtility;
using ServiceUtility.DTO;
using ServiceUtility.Helpers;
using ServiceUtility.Services;
using Flight = ServiceUtility.Flight;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        /// <summary>
        /// Sends two mails for a booking that did not complete: a filled itinerary to a fixed
        /// operations list, then a short notice to the customer's billing email. Returns true only
        /// if every step, including both sends, runs without an exception. If the second send
        /// throws after the first succeeded, the method still returns false.
        /// </summary>
        private bool sendFailedEmail(BookingRequest model, string crmID, string transactionID)
        {
            try
            {
                // A contract with two or more trips is treated as a round trip, and only Trips[0]
                // and Trips[1] are ever read.
                var isRoundTrip = model.Contract.Trips.Count > 1;
                // The round-trip template has extra {return...} placeholders that the one-way
                // template lacks, so the template choice must match the isRoundTrip branch below.
                var path = Path.Combine(_env.ContentRootPath, String.Format("wwwroot/EmailTemplates/{0}.html", isRoundTrip ? "TicketBookingTemplateRoundTrip" : "TicketBookingTemplate"));
                string template = System.IO.File.ReadAllText(path);

                var failedEmailTemplatePath = Path.Combine(_env.ContentRootPath, String.Format("wwwroot/EmailTemplates/{0}.html", "FailedTicketBookingTemplate"));
                string failedEmailTempate = System.IO.File.ReadAllText(failedEmailTemplatePath);

                // Read before the template check, so a contract whose first trip has no flights
                // throws here and the method returns false even when the template is empty.
                var firstFlight = model.Contract.Trips[0].ListOfFlight.First();
                if (!string.IsNullOrEmpty(template))
                {
                    // The outbound leg runs from the first flight's origin to the last flight's
                    // destination. For a single-flight trip both values come from the same flight.
                    var lstFlight = model.Contract.Trips[0].ListOfFlight.Last();
                    if (isRoundTrip)
                    {
                        var returnFirstFlight = model.Contract.Trips[1].ListOfFlight.First();
                        var returnLastFlight = model.Contract.Trips[1].ListOfFlight.Last();
                        
                        // Return-leg placeholders use the first flight of Trips[1] for origin,
                        // carrier and flight number, and its last flight for destination and
                        // arrival.
                        template = template.Replace("{returnfromcity}", returnFirstFlight.AirportFromCity)
                                           .Replace("{returnfromcode}", returnFirstFlight.FromCode)
                                           .Replace("{returnfromairportname}", returnFirstFlight.FromAirportName)
                                           .Replace("{returndepartdate}", GetFormattedDateTime(returnFirstFlight.DepartureDate, returnFirstFlight.DepartureTime));
                        template = template.Replace("{returntotaltriptime}", GetFormattedTime(model.Contract.Trips[1].TotalTripTime)).Replace("{returntocity}", returnLastFlight.AirportToCity).Replace("{returntocode}", returnLastFlight.ToCode).Replace("{returntoairportname}", returnLastFlight.ToAirportName).Replace("{returnarrivaldate}", GetFormattedDateTime(returnLastFlight.ArrivalDate, returnLastFlight.ArrivalTime));


                        // The carrier placeholder gets a trimmed value or an empty string, while
                        // {returnairlineCode} gets the raw MarketingCarrier, which may keep
                        // surrounding spaces.
                        template = template.Replace("{returnmarketingCarrier}", !string.IsNullOrWhiteSpace(returnFirstFlight.MarketingCarrier) ? returnFirstFlight.MarketingCarrier.Trim() : "").Replace("{returnairlineName}", returnFirstFlight.AirlineName).Replace("{returnairlineCode}", returnFirstFlight.MarketingCarrier).Replace("{returnflightNumber}", returnFirstFlight.FlightNumber).Replace("{returnclassOfService}", returnFirstFlight.ClassOfService);
                    }

                    // Passenger counts come from the first fare detail of each type. A missing
                    // type yields "0" in the template rather than an error.
                    var totalAdult = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Adult);
                    var totalChild = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Child);
                    var totalInfant = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Infant);


                    // No PNR exists for a failed booking, so {pnr} is filled with the literal N/A.
                    template = template.Replace("{pnr}", "N/A")
                        .Replace("{transactionid}", transactionID)
                        .Replace("{passangername}", model.PaymentDetail.Passangers.First().FirstName + " " + model.PaymentDetail.Passangers.First().LastName)
                        .Replace("{fromcity}", firstFlight.AirportFromCity)
                        .Replace("{fromcode}", firstFlight.FromCode)
                        .Replace("{fromairportname}", firstFlight.FromAirportName)
                        .Replace("{departdate}", GetFormattedDateTime(firstFlight.DepartureDate, firstFlight.DepartureTime));
                    // The one-way total uses Contract.TotalTravelTime, while the return leg above
                    // uses Trips[1].TotalTripTime.
                    template = template.Replace("{totaltriptime}", GetFormattedTime(model.Contract.TotalTravelTime))
                        .Replace("{tocity}", lstFlight.AirportToCity)
                        .Replace("{tocode}", lstFlight.ToCode)
                        .Replace("{toairportname}", lstFlight.ToAirportName)
                        .Replace("{arrivaldate}", GetFormattedDateTime(lstFlight.ArrivalDate, lstFlight.ArrivalTime))
                        .Replace("{currency}", model.Contract.ChargedCurrency)
                        .Replace("{totalprice}", model.Contract.TotalPrice.ToString())
                        .Replace("{adultscount}", totalAdult != null ? totalAdult.NOOFPax.ToString() : "0")
                        .Replace("{childscount}", totalChild != null ? totalChild.NOOFPax.ToString() : "0")
                        .Replace("{infantscount}", totalInfant != null ? totalInfant.NOOFPax.ToString() : "0");

                    // Builds one HTML table row per passenger, numbered from 1 in list order. With
                    // three passengers the rows read "1. First Last", "2. ..." and "3. ...", each
                    // followed by the passenger type.
                    var sb = new StringBuilder();
                    int passangerIndex = 1;
                    foreach (var pax in model.PaymentDetail.Passangers)
                    {
                        sb.Append("<tr style='font-size: 13px;color: #08537c;border-radius: 4px;height: 25px;'><td style='padding-left: 10px;'>" + string.Format("{0}. {1}", passangerIndex, pax.FirstName + " " + pax.LastName) +
                            ", <span style ='color: #a3a0a0;'>" + (pax.paxType == PaxType.Infant ? "Infant" : pax.paxType.ToString()) + "</span></td>");
                        // The two price-related cells are always N/A here because no ticket was
                        // issued.
                        sb.Append("<td style='font-weight: 600;'>N/A</td>");
                        sb.Append("<td style='text-align: right;padding-right:5px;'>N/A</td></tr>");
                        passangerIndex = passangerIndex + 1;
                    }
                    template = template.Replace("{passangers}", sb.ToString());

                    template = template.Replace("{marketingCarrier}", !string.IsNullOrEmpty(firstFlight.MarketingCarrier) ? firstFlight.MarketingCarrier.Trim() : "").Replace("{airlineName}", firstFlight.AirlineName).Replace("{classOfService}", firstFlight.ClassOfService).Replace("{airlineCode}", firstFlight.MarketingCarrier).Replace("{flightNumber}", firstFlight.FlightNumber);
                    // Terminal values are joined to the word without a space, so OriginTerminal
                    // "2" renders as "Terminal2". An empty terminal clears the placeholder.
                    template = template.Replace("{originTerminal}", !string.IsNullOrEmpty(firstFlight.OriginTerminal) ? "Terminal" + firstFlight.OriginTerminal : string.Empty).Replace("{destinationTerminal}", !string.IsNullOrEmpty(firstFlight.DestinationTerminal) ? "Terminal" + firstFlight.DestinationTerminal : string.Empty);
                    template = template.Replace("{logoURL}", GetPortalLogoURL());
                }

                // Blocks on the async attachment call. It runs even when the template was empty,
                // in which case the unfilled string is passed.
                var bytesAttach = GetAttachment(template).Result;

                var toList = new StringBuilder();
                toList.Append("leads@portal-a.example,agent1@portal-a.example,ops1@company.example");
                // The operations mail is sent with portal id 50, and its subject carries the CRM
                // id so the team can find the record.
                _emailSender.SendBookingMail(toList.ToString(), template, bytesAttach, null, 50, string.Format("Failed Booking With CRMID-{0} (TBO)", crmID), null);
                _logger.LogInformation("Sending Emails to operation team");

                // The customer notice is skipped silently when its template file is empty, but the
                // method still returns true.
                if (!string.IsNullOrEmpty(failedEmailTempate))
                {
                    failedEmailTempate = failedEmailTempate.Replace("{FirstName}", model.PaymentDetail.Passangers[0].FirstName).Replace("{LastName}", model.PaymentDetail.Passangers[0].LastName).Replace("{CRMID}", crmID).Replace("{logoURL}", GetPortalLogoURL());
                    _emailSender.SendBookingMail(model.PaymentDetail.BillingDetails.ContactDetail.Email, failedEmailTempate, null, null, 50, "Flight Booking Failed", null);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace, and the failure is reported to
                // the caller through the false result.
                this._logger.LogError("Error in sending failed email: " + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Sends the confirmation for a live booking. The customer mail is sent first, with the
        /// e-ticket fetched from the CRM as an attachment, and the same bytes are then stored as
        /// the booking report. Portals 91, 93, 100 and 50 also get a notice to a portal-specific
        /// team list. Returns false if any step throws, even after earlier mails have gone out.
        /// </summary>
        private bool sendEmail(BookingRequest model, string PNR, string crmId, int portalId = 0)
        {
            try
            {
                // Portal ids 50, 93 and 100 map to their own team names, and any other id keeps
                // the default name.
                string appName = "SelnoVio";
                if (portalId == 50)
                {
                    appName = "Prirono";
                }
                else if (portalId == 93)
                {
                    appName = "Valsarios";
                }
                else if (portalId == 100)
                {
                    appName = "PriteZa";
                }
                var path = Path.Combine(_env.ContentRootPath, String.Format("wwwroot/EmailTemplates/{0}.html", "BookingConfirmation"));
                string template = System.IO.File.ReadAllText(path);
                template = template.Replace("{ClientName}", String.Format("{0} {1}", model.PaymentDetail.Passangers[0].FirstName, model.PaymentDetail.Passangers[0].LastName));
                template = template.Replace("{team}", appName);

                var handler = new System.Net.WebClient();
                // The CRM id and PNR are escaped before they go into the query. The response body
                // is used unchanged as the attachment bytes for both the mail and the saved
                // report.
                Byte[] bytesAttach = handler.DownloadData("https://www.portal-a.example/crm/eticket.php?id=" + EncodeQueryValue(crmId) + "&pnr=" + EncodeQueryValue(PNR) + "&skip=1");

                _emailSender.SendBookingMail(model.PaymentDetail.BillingDetails.ContactDetail.Email, template, bytesAttach, null, portalId, string.Format("Live Booking PNR {0}", PNR), null);
                _logger.LogInformation("Sending sent to customer email: " + model.PaymentDetail.BillingDetails.ContactDetail.Email);

                // Convert.ToInt64 throws on a non-numeric crmId. In that case the customer has
                // already been mailed, the team mail is never sent, and the method returns false.
                _valsaRioService.SaveBookingReport(Convert.ToInt64(crmId), bytesAttach);

                var toList = new StringBuilder();
                // Only these portal ids get a team list. For any other id toList stays empty and
                // the team mail is skipped by the length check below.
                if (portalId == 91)
                {
                    toList.Append("leads@portal-a.example,ops1@company.example,agent1@portal-a.example,ops2@company.example");
                }
                else if (portalId == 93 || portalId == 100)
                {
                    toList.Append("lead@portal-b.example,ops1@company.example,support@portal-b.example,ops2@company.example");
                }
                else if (portalId == 50)
                {
                    toList.Append("info@portal-c.example,ops1@company.example,support@portal-c.example,ops2@company.example");
                }

                // Bookings whose contact email exactly matches an entry here get no team mail. The
                // comparison is case-sensitive.
                List<string> filterList = new List<string> { "tester1@company.example", "tester2@portal-a.example", "tester3@company.example" };

                if (toList.ToString().Length > 0 && !filterList.Any(x => x == model.PaymentDetail.BillingDetails.ContactDetail.Email))
                {
                    // The team notice is inline HTML built from the first passenger's name and the
                    // billing contact. The same e-ticket bytes are attached.
                    string htmls = " <h4>Hello Team</h4><p>Greetings of the day!</p><br /><p>We have received a booking on " + appName + " and would request you to take the ticketing process forth.</p><p>The details of the booking are as follows - </p><ul><li>Name - " + model.PaymentDetail.Passangers.First().FirstName + " " + model.PaymentDetail.Passangers.First().LastName + "</li><li>Email - " + model.PaymentDetail.BillingDetails.ContactDetail.Email + "</li><li>Phone Number -  " + model.PaymentDetail.BillingDetails.ContactDetail.ContactNo + "</li></ul>";

                    _logger.LogInformation("Sending Emails to operation team");
                    _emailSender.SendBookingMail(toList.ToString(), htmls, bytesAttach, null, model.PortalID, "New Booking Received", null);
                    _logger.LogInformation(string.Format("Email sent to the {0}", toList));
                }
                return true;
            }
            catch (Exception ex)
            {
                this._logger.LogError("Error in sending email for PNR: " + PNR + " and bookingId: " + crmId + ", Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps a one-letter class code to a cabin name: F to First Class, C to Business, W to
        /// Premium, and Y or M to Economy. Any other code is returned unchanged, so "J" stays "J".
        /// A null or empty input returns an empty string. The comparisons are case-sensitive, so
        /// "y" is returned as "y".
        /// </summary>
        private string GetCabinByCode(string ClassOfService)
        {
            if (!string.IsNullOrEmpty(ClassOfService))
            {
                var cabinclass = ClassOfService;
                if (ClassOfService == "F")
                {
                    cabinclass = "First Class";
                }
                else if (ClassOfService == "C")
                {
                    cabinclass = "Business";
                }
                else if (ClassOfService == "W")
                {
                    cabinclass = "Premium";
                }
                else if (ClassOfService == "Y" || ClassOfService == "M")
                {
                    cabinclass = "Economy";
                }
                return cabinclass;
            }
            else
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Returns the SHA-512 digest of the UTF-8 bytes of text as lowercase hex, two characters
        /// per byte, giving 128 characters. A byte of value 10 becomes "0a". A null text throws
        /// from GetBytes.
        /// </summary>
        public string Generatehash512(string text)
        {
            byte[] message = Encoding.UTF8.GetBytes(text);

            UnicodeEncoding UE = new UnicodeEncoding();
            SHA512Managed hashString = new SHA512Managed();
            string hex = "";
            var hashValue = hashString.ComputeHash(message);
            foreach (byte x in hashValue)
            {
                hex += String.Format("{0:x2}", x);
            }

            return hex;
        }

        /// <summary>
        /// Turns any value into an escaped query component. Null, or a value whose ToString is null
        /// or empty, gives an empty string. Otherwise Uri.EscapeDataString is applied, so "a
        /// b&amp;c" becomes "a%20b%26c" and cannot break the surrounding query.
        /// </summary>
        private static string EncodeQueryValue(object value)
        {
            var text = value?.ToString();
            return string.IsNullOrEmpty(text) ? string.Empty : Uri.EscapeDataString(text);
        }

        /// <summary>
        /// Charges the card through the CRM and returns an encrypted payment token, or null when
        /// the reply is not an approved status or any step throws. The CRM id is fetched before the
        /// try block, so a failure there reaches the caller as an exception instead of a null
        /// result.
        /// </summary>
        private async Task<string> MakeAuthorizePayment(BookingRequest model, string txnId, int portalId)
        {
            var crmId = await GenerateCRMId(model);

            try
            {
                using (var client = new HttpClient())
                {
                    var url = new StringBuilder("https://www.portal-a.example/crm/charge-payment.php");
                    // Every variable value goes through EncodeQueryValue. Fixed parts such as the
                    // merchant and task names are appended as literals.
                    url.Append(String.Format("?card[amount]={0}", EncodeQueryValue(model.Contract.TotalPrice)));
                    url.Append("&card[card_no]=" + EncodeQueryValue(model.PaymentDetail.CardDetails.CardNo));
                    url.Append("&card[exp_date]=" + EncodeQueryValue(model.PaymentDetail.CardDetails.EXPDate));
                    url.Append("&card[cvv]=" + EncodeQueryValue(model.PaymentDetail.CardDetails.CVV));
                    url.Append("&card[merchant]=BMO");
                    url.Append("&add[phone]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.ContactDetail.ContactNo));
                    url.Append("&add[email]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.ContactDetail.Email));
                    url.Append("&add[first]=" + EncodeQueryValue(model.PaymentDetail.Passangers[0].FirstName));
                    url.Append("&add[last]=" + EncodeQueryValue(model.PaymentDetail.Passangers[0].LastName));
                    url.Append("&add[city]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.City));
                    url.Append("&add[state]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.State));
                    url.Append("&add[zip]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.Zip));
                    url.Append("&add[country]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.CountryCode));
                    url.Append("&add[street]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.Street));
                    // The client address is taken from the X-Forwarded-For header as a raw string.
                    // When the header is absent, the parameter is sent empty.
                    url.Append(String.Format("&add[ip]={0}", EncodeQueryValue(_httpContextAccessor.HttpContext.Request.Headers["X-Forwarded-For"].ToString())));
                    url.Append("&id=" + EncodeQueryValue(crmId));
                    url.Append("&task=chargePayment");
                    // The whole query string is passed to PostQueryAsForm, which performs the
                    // request.
                    using (var res = await PostQueryAsForm(client, url.ToString()))
                    {
                        using (HttpContent content = res.Content)
                        {
                            var data = await content.ReadAsStringAsync();
                            if (data != null)
                            {
                                var jsonResponse = JsonConvert.DeserializeObject<AuthorizePaymentResponseDTO>(data);
                                // Only the exact, case-sensitive status "Approved" counts as
                                // success. Any other status, or a reply that deserializes to null,
                                // ends at the null return after the using blocks.
                                if (jsonResponse != null && jsonResponse.Status == "Approved")
                                {
                                    _logger.LogInformation("Payment has done with status: =>" + data);
                                    // The token joins the transaction id, portal id and CRM id
                                    // with underscores before encryption. Transaction "T1", portal
                                    // 50 and CRM id "123" give "T1_50_123".
                                    var paymentID = String.Format("{0}_{1}_{2}", txnId, portalId, crmId);
                                    var tokenId = DecryptStringAES.EncryptByAES(paymentID);
                                    return tokenId;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this._logger.LogError("Error in sending data to CRM, Error: " + ex.Message + ex.StackTrace);
                return null;
            }
            return null;

        }



        /// <summary>
        /// Fills the shared portal placeholders (site URL, logo, contact number, domain, app name
        /// and current year) for the given portal id. Null or empty input is returned as is. The
        /// year comes from local server time.
        /// </summary>
        private string ReplaceDefaultValues(string htmlString, int portalId)
        {
            if (!string.IsNullOrEmpty(htmlString))
            {
                htmlString = htmlString.Replace("{appURL}", GetPortalURLById(portalId)).
                                        Replace("{appLogoURL}", ServiceUtility.Helpers.HelperFunctions.GetPortalLogoURL(portalId)).
                                        Replace("{applicationContactNumber}", ServiceUtility.Helpers.HelperFunctions.GetPortalDisplayContactNumber(portalId)).
                                        Replace("{appdomain}", ServiceUtility.Helpers.HelperFunctions.GetAppDomainName(portalId)).
                                        Replace("{appName}", ServiceUtility.Helpers.HelperFunctions.GetAppNamebyPortalId(portalId)).
                                        Replace("{currentYear}", DateTime.Now.Year.ToString());
            }
            return htmlString;
        }

        /// <summary>
        /// Wraps a contract and optional payment data into a BookingRequest and resolves the portal
        /// id. A positive portalId is used directly. Otherwise the referer header's domain is
        /// matched against the configured portals, and no match gives 0. The resolved id then
        /// selects the vendor, whose engine and supplier are written onto the contract.
        /// </summary>
        private BookingRequest CreateBookingRequest(DTContract contract, PaymentViewModels paymentdetail = null, BookedFlightDetails BFD = null, long transID = 0, int portalId = 0, decimal? discount = 0)
        {
            var req = new BookingRequest();
            req.TransactionID = transID;
            req.Contract = contract;
            req.PaymentDetail = paymentdetail;

            var url = HttpContext.Request.Headers["referer"].ToString();
            // A referer of the local development address with no explicit portal is treated as the
            // portal-c site, so the domain lookup below finds a configured portal.
            if (url == "http://localhost:3000/" && portalId == 0)
            {
                url = "https://www.portal-c.example/";
            }

            if (portalId > 0)
            {
                req.PortalID = portalId;
            }
            else if (portalId == 104)
            {
                url = "https://www.portal-b.example/in";
                req.PortalID = portalId;
            }
            else
            {
                // The trailing slash is removed before the domain is extracted, and both sides are
                // lowercased and trimmed, so the match ignores case and surrounding spaces.
                url = url.TrimEnd('/');
                var domain = HelperFunctions.GetDomain(url).ToLower().Trim();
                var portalInfo = PortalSettings.Instance.Portals.FirstOrDefault(x => x.HostAddress.ToLower().Trim() == domain);
                req.PortalID = portalInfo?.PortalId ?? 0;
                // The resolved id is written back to portalId so the vendor lookup below uses it
                // instead of the original 0.
                portalId = req.PortalID;
            }

            // discount defaults to 0, which has a value, so Discount is set unless a caller passes
            // null explicitly.
            if (discount.HasValue)
            {
                req.Discount = discount;
            }
            // When earlier booked-flight details are supplied, their PNR is kept as
            // PriceChangePNR.
            if (BFD != null)
            {
                req.PriceChangePNR = BFD.PNR;
            }
            var venderDetailObj = HelperFunctions.GetVenderDetailByPortal(portalId);
            // The vendor's EngineId is converted to its string form and parsed back into
            // EngineType. Without vendor details the engine is None and the supplier is empty.
            req.Contract.Engine = venderDetailObj != null ? (EngineType)Enum.Parse(typeof(EngineType), venderDetailObj.EngineId.ToString()) : EngineType.None;
            req.Contract.Supplier = venderDetailObj != null ? venderDetailObj.Vender : "";
            return req;
        }
        /// <summary>
        /// Creates a lead in the CRM from the booking's contact and trip data and returns the raw
        /// response body as the CRM id. It returns an empty string when the body is blank or any
        /// step throws, and the exception case logs the serialized contract.
        /// </summary>
        public async Task<string> GenerateCRMIdTRV(BookingRequest model)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var req = CreateBookingRequest(model.Contract, null, null, 0, model.PortalID);
                    var url = HttpContext.Request.Headers["referer"].ToString();
                    var urlURI = new StringBuilder("https://www.portal-a.example/crm/api.php?process=8");
                    urlURI.Append("&name=" + EncodeQueryValue(model.PaymentDetail.Passangers.First().FirstName));
                    urlURI.Append("&email=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.ContactDetail.Email));
                    urlURI.Append("&mobile=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.ContactDetail.ContactNo));
                    var totalAdult = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Adult);
                    var totalChild = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Child);
                    var totalInfant = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Infant);
                    // Passenger counts are sent only for types present in FareDetails, so a
                    // booking without children has no childs parameter.
                    if (totalAdult != null)
                    {
                        urlURI.Append(String.Format("&adults={0}", totalAdult.NOOFPax));
                    }
                    if (totalChild != null)
                    {
                        urlURI.Append(String.Format("&childs={0}", totalChild.NOOFPax));
                    }
                    if (totalInfant != null)
                    {
                        urlURI.Append(String.Format("&infants={0}", totalInfant.NOOFPax));
                    }
                    var departure = model.Contract.Trips[0].ListOfFlight[0].FromCode;
                    var destination = model.Contract.Trips[0].ListOfFlight[model.Contract.Trips[0].ListOfFlight.Count - 1].ToCode;
                    // trip_type is 2 when there is more than one trip and 1 otherwise, matching
                    // the round-trip rule used for the emails.
                    urlURI.Append("&trip_type=" + (model.Contract.Trips.Count > 1 ? 2 : 1).ToString());
                    urlURI.Append("&place_from=" + EncodeQueryValue(departure));
                    urlURI.Append("&place_to=" + EncodeQueryValue(destination));
                    // In .NET, "/" in a format string is replaced by the culture's date separator,
                    // so some cultures produce "MM-dd-yyyy". Replacing "-" with "/" makes the
                    // value always slash-separated.
                    urlURI.Append("&travel_date=" + EncodeQueryValue(model.Contract.Trips[0].ListOfFlight[0].departeddate.ToString("MM/dd/yyyy").Replace("-", "/")));
                    // For a one-way contract, return_date is sent as an empty value rather than
                    // left out.
                    urlURI.Append("&return_date=" + EncodeQueryValue(model.Contract.Trips.Count() > 1 ? model.Contract.Trips[1].ListOfFlight[0].departeddate.ToString("MM/dd/yyyy").Replace("-", "/") : ""));
                    urlURI.Append("&currncy=" + EncodeQueryValue(model.Contract.ChargedCurrency));
                    urlURI.Append("&visa_type=1");
                    urlURI.Append("&source=27");
                    urlURI.Append("&status=0");
                    urlURI.Append(String.Format("&ip={0}", EncodeQueryValue(_httpContextAccessor.HttpContext.Request.Headers["X-Forwarded-For"].ToString())));
                    // When a UTM source is present, the referer field carries UTM source, term and
                    // referer as one labelled string. Otherwise it gets the fixed portal-c domain.
                    urlURI.Append("&referer=" + EncodeQueryValue(!string.IsNullOrWhiteSpace(model.UTM_Source) ? String.Format("UTM Source => {0}, UTM Term => {1}, Referer => {2}", model.UTM_Source, model.UTM_Term, model.Referer) : "portal-c.example"));
                    // The optional flight and price fields are appended only when they have
                    // values, so the CRM receives no empty parameters for them.
                    if (!string.IsNullOrEmpty(model.Segment_Airline))
                        urlURI.Append("&segment_airline=" + EncodeQueryValue(model.Segment_Airline));
                    if (!string.IsNullOrEmpty(model.Depart_Flight_Number))
                        urlURI.Append("&depart_flight_number=" + EncodeQueryValue(model.Depart_Flight_Number));
                    if (!string.IsNullOrEmpty(model.Return_Flight_Number))
                        urlURI.Append("&return_flight_number=" + EncodeQueryValue(model.Return_Flight_Number));
                    if (model.Price.HasValue)
                        urlURI.Append("&price=" + EncodeQueryValue(model.Price.ToString()));
                    using (var res = await client.GetAsync(urlURI.ToString()))
                    {
                        using (HttpContent content = res.Content)
                        {
                            _logger.LogInformation("Request sent to old CRM");
                            var data = await content.ReadAsStringAsync();
                            // Any non-blank body is accepted as the CRM id without checking its
                            // content.
                            if (!string.IsNullOrWhiteSpace(data))
                            {
                                _logger.LogInformation("CRM ID Generated =>" + data);
                                return data;
                            }
                        }
                    }
                }
                this._logger.LogInformation("CRM ID not created");
                return string.Empty;

            }

            catch (Exception ex)
            {
                this._logger.LogInformation("Data trying to send is =>" + JsonConvert.SerializeObject(model.Contract) + " ");
                this._logger.LogError("GenerateCRMId=> Error in sending data to CRM, Error: " + ex.Message + ex.StackTrace);
                return String.Empty;
            }
        }

    }
}
