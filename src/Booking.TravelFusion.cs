/*
 * Handles the booking HTTP endpoints of the partial Booking controller: each hands the supplier
 * work to _tfBroker, then persists and reports the result. ProcessBooking fills the incoming
 * request with client data from headers and a portal id, then calls the broker and copies request
 * data onto its response. It returns early on a development-time error or a price change.
 * Otherwise it obtains a CRM id, saves an initial booking under a hashed transaction id, links the
 * processed-booking record, records errors and emails the customer, and finally saves price and
 * merchant summaries. GetBookingDetail refreshes the CRM booking once a PNR exists, while the
 * email region fills HTML templates for failed-booking mails, with GetPortalLogoURL picking a logo
 * from the referring domain.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Zop.GDS;
using CoreDbUtility.ValsarioModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceUtility;
using ServiceUtility.DTO;
using ServiceUtility.Helpers;
using ServiceUtility.IServices;
using ServiceUtility.Services;
using ServiceUtility.TravelFusion;
using Newtonsoft.Json;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        /// <summary>
        /// Every exception in the flow is caught, logged and mailed as an error report, and the
        /// action then returns null instead of an error status, so callers must treat a null body
        /// as a failed booking.
        /// </summary>
        [HttpPost]
        [Route("ProcessBooking")]
        public async System.Threading.Tasks.Task<BookedFlightDetails> ProcessBooking([FromBody] BookingRequest request)
        {
            // Declared outside the try block so the catch block can put the booking reference into
            // its error mail when the broker had already answered before the failure.
            BookedFlightDetails bookResponse = null;
            try
            {
                _logger.LogInformation("Booking is processing in " + _env.EnvironmentName + " environment.");
                DateTime istTime;
                // Computed once and stamped on both the request and the response, so the saved
                // booking and the returned details carry the same booking time.
                istTime = DateTimeConverters.ConvertToEST(DateTime.UtcNow, _env.IsDevelopment());

                string ipAddress;
                // The raw X-Forwarded-For header value is stored as the user IP without any
                // parsing or validation of its content.
                ipAddress = _httpContextAccessor.HttpContext.Request.Headers["X-Forwarded-For"];
                string referURL = _httpContextAccessor.HttpContext.Request.Headers["Referer"].ToString();
                string userAgent = _httpContextAccessor.HttpContext.Request.Headers["User-Agent"].ToString();
                // Drops the final character of the referer, the trailing slash of a bare origin,
                // before the domain is extracted; the lower-cased, trimmed domain is then matched
                // against portal host addresses and embedded in RequestOrigin.
                referURL = referURL.Substring(0, referURL.Length - 1);
                string Domain = HelperFunctions.GetDomain(referURL).ToLower().Trim();

                #region Default Portal configuration for Dev purpose
                // In development the portal id is forced to a fixed value whatever the domain; in
                // other environments the portal is looked up from configured host addresses using
                // the referer domain.
                if (_env.IsDevelopment())
                {
                    _logger.LogInformation($"Booking is processing for portal {(Portals)100} Id({100}) environment.");
                    request.PortalID = 93;
                }
                else
                {
                    // The configured host is lower-cased and trimmed the same way as Domain, so
                    // the match does not depend on letter case or surrounding spaces.
                    var currentPortalInfo = PortalSettings.Instance.Portals.FirstOrDefault(x => x.HostAddress.ToLower().Trim() == Domain);
                    // Logged before the reassignment below, so this entry shows the portal id the
                    // client sent rather than the one resolved from the domain.
                    _logger.LogInformation($"Booking is processing for portal {(Portals)request.PortalID} Id({request.PortalID}) environment.");
                    request.PortalID = currentPortalInfo.PortalId;
                }
               
                #endregion
                request.UserIpAddress = ipAddress;
                request.UserAgent = userAgent;
                request.PointOfSale = "India";
                request.RequestOrigin = "India" + "-" + Domain; // Help us to get origin of booking KSA OR India as well as domain. Just to see analytic domainwise from which origin booking object created
                request.PointOfSale = "India";
                request.RequestOrigin = "India" +"-"+ Domain; // Help us to get origin of booking KSA OR India as well as domain. Just to see analytic domainwise from which origin booking object created
                // UserData is a comma-joined string of billing email, contact number and card
                // holder name; building it needs PaymentDetail, BillingDetails, ContactDetail and
                // CardDetails all present, otherwise the exception ends in the catch block.
                request.UserData = $"{ request.PaymentDetail.BillingDetails.ContactDetail.Email}, { request.PaymentDetail.BillingDetails.ContactDetail.ContactNo}, { request.PaymentDetail.CardDetails.CardHolderName}";
                request.BookingDateTime = istTime;
                // The same GDS.TBO name is stamped on the response as well and reused as
                // BookingSupplier and PCC before the initial booking is saved.
                request.GDSName = GDS.TBO.ToString();

                #region Book from Travel Fussion
                _logger.LogInformation("Starting actual booking flow");
                // The broker call is synchronous and its result is used straight away, so the
                // broker has to return an object even on failure and report problems through
                // IsBookingError and Error.
                bookResponse = _tfBroker.ProcessBooking(request);
                bookResponse.BaggageTotal= request.BaggageTotal;

                #endregion
                bookResponse.GDSName = GDS.TBO.ToString();
                bookResponse.BookingDateTime = istTime;
                // ServiceFee is copied from the contract onto both response and request; the
                // request copy travels into SaveInitialBooking and the summary saves at the end.
                bookResponse.ServiceFee = request.Contract.ServiceFee;
                request.ServiceFee= request.Contract.ServiceFee;
                bookResponse.Contract = request.Contract;
                bookResponse.CellCountryCode = request.PaymentDetail.BillingDetails.CountryCode;
                bookResponse.ContactNumber = request.PaymentDetail.BillingDetails.ContactDetail.ContactNo;
                bookResponse.Email = request.PaymentDetail.BillingDetails.ContactDetail.Email;
                bookResponse.Passangers = request.PaymentDetail.Passangers;

                #region : Assigning Intialisation for within this scope
                // In development a broker error returns immediately, before any CRM id, initial
                // save, note or customer email, so testing failed bookings creates no CRM records.
                if (_env.IsDevelopment() && (bookResponse.IsBookingError))
                {
                    _logger.LogInformation($"Returning error for dev env testing for portal {(Portals)request.PortalID} Id({request.PortalID}) environment.");
                    _logger.LogError("Booking Error is : " + bookResponse.Error);
                    return bookResponse;
                }

                if (bookResponse != null && !string.IsNullOrEmpty(bookResponse.cCVerificationURL))
                {
                    // The verification URL is replaced by its AES-encrypted form before the
                    // response goes back to the caller.
                    bookResponse.cCVerificationURL = DecryptStringAES.EncryptByAES(bookResponse.cCVerificationURL);
                }

                // A price change returns before a CRM id is generated or anything is saved, so
                // nothing is persisted for a price-changed attempt.
                if (bookResponse.IsPriceChanged)
                {
                    return bookResponse;
                } 

                // An id already on the request is reused; only an empty one triggers
                // GenerateCRMId. Convert.ToInt64 further down needs this value to be numeric.
                string CRMId = request.CRMId;

                if (string.IsNullOrEmpty(CRMId))
                {
                    CRMId = await GenerateCRMId(request);
                }

                // Snapshot of the request as JSON, taken after the broker call; it is deserialised
                // again before saving so the contract's TotalPrice can be reset to this captured
                // value.
                var requestToDisplay = JsonConvert.SerializeObject(request);
                var newBookingResponse =  new BookedFlightDetails();  // Make New object in order to save previous booking response in other object so it will make it as it is
                bookResponse.GDSName = GDS.TBO.ToString();
                newBookingResponse.Contract = request.Contract;
                newBookingResponse.Passangers = request.PaymentDetail.Passangers;
                newBookingResponse.Email = request.PaymentDetail?.BillingDetails?.ContactDetail?.Email;
                newBookingResponse.ContactNumber = request.PaymentDetail?.BillingDetails?.ContactDetail?.ContactNo;
                newBookingResponse.CellCountryCode = request.PaymentDetail?.BillingDetails?.CellCountryCode;
                newBookingResponse.BookingId = Convert.ToInt64(CRMId);
                newBookingResponse.Remarks = bookResponse.Remarks;
                newBookingResponse.SaverService = request.SaverService;
                newBookingResponse.WebCheckIn = request.WebCheckIn;
                newBookingResponse.SelectedDepartBaggage = request.SelectedDepartBaggage;
                newBookingResponse.SelectedReturnBaggage = request.SelectedReturnBaggage;
                newBookingResponse.SitTogether = request.SitTogether;
                // Writing the id back onto the request lets SaveInitialBooking and
                // SendEmailToCustomer receive the same CRM id used in this call.
                request.CRMId = CRMId;

                #endregion
                _logger.LogInformation($"Booking is done & and response is: {bookResponse}");

                #region : Save initial booking before payment...
                var transactionID = string.Empty;
                // The transaction id is a random int in [0, int.MaxValue) joined with the local
                // time string, hashed by Generatehash512 and cut to its first 20 characters;
                // Substring(0, 20) requires the hash string to be at least 20 characters long.
                var ramdomNumber = RandomNumberGenerator.GetInt32(int.MaxValue);
                string valueToHash = ramdomNumber.ToString() + DateTime.Now.ToString();
                string result = Generatehash512(valueToHash);
                transactionID = result.Substring(0, 20);
                // The whole broker response is stored as JSON on the request so it is saved
                // together with the initial booking.
                request.VerifiedFlightResponse = JsonConvert.SerializeObject(bookResponse);
                request.CRMTransId = transactionID;
                var requestNew = JsonConvert.DeserializeObject<BookingRequest>(requestToDisplay);
                request.Contract.TotalPrice = requestNew.Contract.TotalPrice;// Making it as it is as Actual before processing booking price is flowing as inquiry price
                request.BookingSupplier = GDS.TBO.ToString();
                request.PCC = GDS.TBO.ToString();
                // SaveInitialBooking returns the booking id, which goes onto the response and is
                // then used to link the processed-booking record and to attach notes.
                var bookingID = await _crmService.SaveInitialBooking(request);
                bookResponse.BookingId = bookingID;
                // ToLower makes the status check case-insensitive; only "succeeded" pushes the PNR
                // and booking reference into the CRM record, and a null Status skips the update.
                if (bookResponse.Status != null && bookResponse.Status.ToLower() == "succeeded")
                {
                    _logger.LogInformation($"Booking({bookingID}) has been success and saving response as process completed: {bookResponse}");
                    await _crmService.UpdateCurrentBooking(bookingID, bookResponse.PNR, bookResponse.BookingReferenceNumber);
                }

                #endregion

                #region : Link processed booking record to booking
                // The processed-booking record is keyed by the booking reference; giving it the
                // new BookingId is what lets GetBookingDetail later find the CRM booking from the
                // reference alone.
                if (!string.IsNullOrEmpty(bookResponse.BookingReferenceNumber))
                {
                    var processBookingRecord = _processedBookingService.Get(bookResponse.BookingReferenceNumber);
                    if (processBookingRecord != null)
                    {
                        processBookingRecord.BookingId = bookingID;
                        _processedBookingService.Update(processBookingRecord);
                    }
                }
                #endregion

                if (bookResponse.IsBookingError)
                {                    
                    #region : add baggage in the fare details so we can show as error and refund....
                    // Purchased baggage is folded into the contract as a single "Luggage
                    // surcharge" tax that replaces any existing OtherTaxes list and is added to
                    // TotalPrice; for example a TotalPrice of 500 with a BaggageTotal of 40
                    // becomes 540.
                    if (request.BaggageTotal>0)
                    {
                        request.Contract.BaggageTotalPrice = (decimal)request.BaggageTotal;
                        request.Contract.OtherTaxes = new List<TermsRouterTax>()
                        {
                            new TermsRouterTax(){Amount=(decimal)request.BaggageTotal, Name="Luggage surcharge"}
                        };
                        request.Contract.TotalPrice += (decimal)request.BaggageTotal;
                        bookResponse.Contract = request.Contract;
                    }
                    #endregion
                    // The broker's error text is recorded as a CRM note on the saved booking
                    // before the customer email goes out.
                    await _crmService.AddBookingNote(bookingID, bookResponse.Error);
                    _gDSEmailFunctions.SendEmailToCustomer(request, "DUMMY", request.CRMId, request.PortalID);
                }

                // Reached by both successful and failed bookings; only the development-error and
                // price-change returns skip these summary saves.
                _gDSMethods.SavePriceSummary(request);
                _gDSMethods.SaveMerchantSummary(request);
                return bookResponse;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
                _emailSender.SendErrorMail($"ProcessBooking => {ex} => Booking reference: {bookResponse?.BookingReferenceNumber}", "Error in ProcessBooking");
                return null;
            }

        }

        [HttpPost]
        [Route("ProcessBookingDetail")]
        public ProcessDetailResponse ProcessBookingDetail([FromBody] ProcessDetailRequest request)
        {
             // Pure pass-through to the broker, with no logging, CRM update or exception handling
             // of its own.
             return _tfBroker.ProcessBookingDetail(request);
        }

        [HttpGet]
        [Route("GetBookingDetail")]
        public async System.Threading.Tasks.Task<object> GetBookingDetail(string bookingRef)
        {
            // The broker returns a pair: the detail sent back to the caller and the booking
            // request used for CRM updates and summary saves.
            var (bookingDetail, bookingRequest) = await _tfBroker.GetBookingDetail(bookingRef);
           
            // The CRM booking is updated only when the detail has a PNR and a processed-booking
            // record with a BookingId exists for the reference; the request is stored as JSON
            // alongside the PNR.
            if (!string.IsNullOrEmpty(bookingDetail.PNR))
            {
                var getBooking = _processedBookingService.Get(bookingRef);
                if (getBooking?.BookingId != null)
                    await _crmService.UpdateCurrentBooking(getBooking.BookingId.Value, bookingDetail.PNR, bookingRef, Newtonsoft.Json.JsonConvert.SerializeObject(bookingRequest));
            }

            _gDSMethods.SavePriceSummary(bookingRequest);
            _gDSMethods.SaveMerchantSummary(bookingRequest);
            // This check reads the PNR on bookingRequest rather than bookingDetail, and the
            // request's BookingId string must parse as an int or int.Parse throws.
            if (!string.IsNullOrEmpty(bookingRequest.PNR))
                await _crmService.AddBookingNote(int.Parse(bookingRequest.BookingId), "Auto Payment");
            return bookingDetail;
        }


        #region Booking Email Functions

        /// <summary>
        /// Fills the round-trip template for the operations mail and the failed-booking template
        /// for the customer mail; returns true when both steps finish and false, after logging, on
        /// any exception.
        /// </summary>
        private bool sendEmailFailedDomestic(BookingRequest model, BookingRequest returnModel, string crmID, string transactionId)

        {
            try
            {
                // isTwoWay is fixed to true, so the return model and its first trip are always
                // read and must be present.
                bool isTwoWay = true;
                string filePath = Path.Combine(_env.ContentRootPath, $"wwwroot/EmailTemplates/{"TicketBookingTemplateRoundTripDomestic"}.html");
                string ticketBookingTemplate = System.IO.File.ReadAllText(filePath);

                string failedTicketBookingTemplateFile = Path.Combine(_env.ContentRootPath, $"wwwroot/EmailTemplates/{"FailedTicketBookingTemplate"}.html");
                string failedTicketBookingTemplate = System.IO.File.ReadAllText(failedTicketBookingTemplateFile);
                // Taken from the first trip outside the template check, so an empty flight list
                // throws even when the template text is empty.
                var firstFlight = model.Contract.Trips[0].ListOfFlight.First();


                #region :
                if (!string.IsNullOrEmpty(ticketBookingTemplate))
                {
                    var lastFlight = model.Contract.Trips[0].ListOfFlight.Last();
                    if (isTwoWay)
                    {

                        var returnfirstFlight = returnModel.Contract.Trips[0].ListOfFlight.First();
                        var returnlastFlight = returnModel.Contract.Trips[0].ListOfFlight.Last();

                        // Text values are HTML-encoded before substitution, while dates and times
                        // are inserted as returned by GetFormattedDateTime and GetFormattedTime.
                        ticketBookingTemplate = ticketBookingTemplate.Replace("{returnfromcity}", WebUtility.HtmlEncode(returnfirstFlight.AirportFromCity))
                                                    .Replace("{returnfromcode}", WebUtility.HtmlEncode(returnfirstFlight.FromCode))
                                                    .Replace("{returnfromairportname}", WebUtility.HtmlEncode(returnfirstFlight.FromAirportName))
                                                    .Replace("{returndepartdate}", GetFormattedDateTime(returnfirstFlight.DepartureDate, returnfirstFlight.DepartureTime));


                        ticketBookingTemplate = ticketBookingTemplate.Replace("{returntotaltriptime}", GetFormattedTime(returnModel.Contract.Trips[0].TotalTripTime))
                                                    .Replace("{returntocity}", WebUtility.HtmlEncode(returnlastFlight.AirportToCity))
                                                    .Replace("{returntocode}", WebUtility.HtmlEncode(returnlastFlight.ToCode))
                                                    .Replace("{returntoairportname}", WebUtility.HtmlEncode(returnlastFlight.ToAirportName))
                                                    .Replace("{returnarrivaldate}", GetFormattedDateTime(returnlastFlight.ArrivalDate, returnlastFlight.ArrivalTime));

                        ticketBookingTemplate = ticketBookingTemplate.Replace("{returnmarketingCarrier}", !string.IsNullOrWhiteSpace(returnfirstFlight.MarketingCarrier) ? WebUtility.HtmlEncode(returnfirstFlight.MarketingCarrier.Trim()) : "")
                                                    .Replace("{returnairlineName}", WebUtility.HtmlEncode(returnfirstFlight.AirlineName))
                                                    .Replace("{returnairlineCode}", WebUtility.HtmlEncode(returnfirstFlight.MarketingCarrier))
                                                    .Replace("{returnflightNumber}", WebUtility.HtmlEncode(returnfirstFlight.FlightNumber))
                                                    .Replace("{returnclassOfService}", WebUtility.HtmlEncode(returnfirstFlight.ClassOfService));
                    }

                    //get count for pax types 
                    var fareDetailsForAdults = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Adult);
                    // Only the first fare detail per passenger type is read; a missing type puts
                    // "0" into its count placeholder.
                    var fareDetailsForChilds = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Child);
                    var fareDetailsForInfant = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Infant);
                    // The PNR placeholder is filled with "N/A", and the lead name comes from the
                    // first passenger in the list.
                    ticketBookingTemplate = ticketBookingTemplate.Replace("{pnr}", "N/A")
                                                .Replace("{transactionid}", transactionId.ToString())
                                                .Replace("{passangername}", WebUtility.HtmlEncode(model.PaymentDetail.Passangers.First().FirstName + " " + model.PaymentDetail.Passangers.First().LastName))
                                                .Replace("{fromcity}", WebUtility.HtmlEncode(firstFlight.AirportFromCity))
                                                .Replace("{fromcode}", WebUtility.HtmlEncode(firstFlight.FromCode))
                                                .Replace("{fromairportname}", WebUtility.HtmlEncode(firstFlight.FromAirportName))
                                                .Replace("{departdate}", GetFormattedDateTime(firstFlight.DepartureDate, firstFlight.DepartureTime));

                    ticketBookingTemplate = ticketBookingTemplate.Replace("{totaltriptime}", GetFormattedTime(model.Contract.TotalTravelTime))
                                                .Replace("{tocity}", WebUtility.HtmlEncode(lastFlight.AirportToCity))
                                                .Replace("{tocode}", WebUtility.HtmlEncode(lastFlight.ToCode))
                                                .Replace("{toairportname}", WebUtility.HtmlEncode(lastFlight.ToAirportName))
                                                .Replace("{arrivaldate}", GetFormattedDateTime(lastFlight.ArrivalDate, lastFlight.ArrivalTime))
                                                .Replace("{currency}", WebUtility.HtmlEncode(model.Contract.ChargedCurrency))
                                                .Replace("{totalprice}", model.Contract.TotalPrice.ToString())
                                                .Replace("{adultscount}", fareDetailsForAdults != null ? fareDetailsForAdults.NOOFPax.ToString() : "0")
                                                .Replace("{childscount}", fareDetailsForChilds != null ? fareDetailsForChilds.NOOFPax.ToString() : "0")
                                                .Replace("{infantscount}", fareDetailsForInfant != null ? fareDetailsForInfant.NOOFPax.ToString() : "0");

                    var sbPassangers = new StringBuilder();
                    var sbReturnPassangers = new StringBuilder();

                    // Numbers passengers from 1; each passenger gets an identical row in both the
                    // outbound and return tables, with the two value columns fixed to "N/A", e.g.
                    // the second passenger reads "2. First Last, Adult".
                    int count = 1;
                    foreach (var passanger in model.PaymentDetail.Passangers)
                    {
                        sbPassangers.Append("<tr style='font-size: 13px;color: #08537c;border-radius: 4px;height: 25px;'>" +
                            "<td style='padding-left: 10px;'>" + string.Format("{0}. {1}", count, WebUtility.HtmlEncode(passanger.FirstName + " " + passanger.LastName)) + ", <span style =" +
                            "'color: #a3a0a0;'>" + (passanger.paxType == PaxType.Infant ? "Infant" : passanger.paxType.ToString()) + "</span></td>");

                        sbPassangers.Append("<td style='font-weight: 600;'>" + "N/A" + "</td>");
                        sbPassangers.Append("<td style='text-align: right;padding-right:5px;'>" + "N/A"
                            + "</td></tr>");

                        sbReturnPassangers.Append("<tr style='font-size: 13px;color: #08537c;border-radius: 4px;height: 25px;'>" +
                            "<td style='padding-left: 10px;'>" + string.Format("{0}. {1}", count, WebUtility.HtmlEncode(passanger.FirstName + " " + passanger.LastName)) + ", <span style =" +
                            "'color: #a3a0a0;'>" + (passanger.paxType == PaxType.Infant ? "Infant" : passanger.paxType.ToString()) + "</span></td>");

                        sbReturnPassangers.Append("<td style='font-weight: 600;'>" + "N/A" + "</td>");
                        sbReturnPassangers.Append("<td style='text-align: right;padding-right:5px;'>" + "N/A"
                            + "</td></tr>");
                        count++;

                    }
                    ticketBookingTemplate = ticketBookingTemplate.Replace("{passangers}", sbPassangers.ToString());
                    ticketBookingTemplate = ticketBookingTemplate.Replace("{returnpassangers}", sbReturnPassangers.ToString());
                    ticketBookingTemplate = ticketBookingTemplate.Replace("{marketingCarrier}", !string.IsNullOrEmpty(firstFlight.MarketingCarrier) ? WebUtility.HtmlEncode(firstFlight.MarketingCarrier.Trim()) : "")
                                                .Replace("{airlineName}", WebUtility.HtmlEncode(firstFlight.AirlineName))
                                                .Replace("{classOfService}", WebUtility.HtmlEncode(firstFlight.ClassOfService))
                                                .Replace("{airlineCode}", WebUtility.HtmlEncode(firstFlight.MarketingCarrier))
                                                .Replace("{flightNumber}", WebUtility.HtmlEncode(firstFlight.FlightNumber));

                    // A terminal placeholder gets the word "Terminal" followed by the encoded
                    // value, or stays blank when the flight has no terminal.
                    ticketBookingTemplate = ticketBookingTemplate.Replace("{originTerminal}", !string.IsNullOrEmpty(firstFlight.OriginTerminal) ? "Terminal" + WebUtility.HtmlEncode(firstFlight.OriginTerminal) : string.Empty)
                                                    .Replace("{destinationTerminal}", !string.IsNullOrEmpty(firstFlight.DestinationTerminal) ? "Terminal" + WebUtility.HtmlEncode(firstFlight.DestinationTerminal) : string.Empty);


                    ticketBookingTemplate = ticketBookingTemplate.Replace("{logoURL}", GetPortalLogoURL());
                }

                // Blocks synchronously on GetAttachment; the attachment is built from the filled
                // ticket template, or from the raw text when the template was empty.
                var attachment = GetAttachment(ticketBookingTemplate).Result;




                var sendOperationEmailTo = new StringBuilder();
                // All operations recipients travel as one comma-separated string in a single
                // argument.
                sendOperationEmailTo.Append("leads@portal-two.example,operations@portal-two.example,support@portal-one.example");

                _logger.LogInformation("Sending Emails to operation team for failed booking");

                // The subject carries the CRM id so the operations mail can be matched to the
                // booking.
                _emailSender.SendBookingMail(sendOperationEmailTo.ToString(), ticketBookingTemplate, attachment, null, 50, string.Format("Failed Booking With CRMID-{0} (TBO)", crmID));

                _logger.LogInformation(string.Format("Email sent to the {0}", sendOperationEmailTo));

                #endregion:

                #region :Send email to customer....
                if (!string.IsNullOrEmpty(failedTicketBookingTemplate))
                {
                    // Only the first passenger's names and the CRM id are filled in; the mail goes
                    // to the billing email with no attachment.
                    failedTicketBookingTemplate = failedTicketBookingTemplate.Replace("{FirstName}", WebUtility.HtmlEncode(model.PaymentDetail.Passangers[0].FirstName))
                                                .Replace("{LastName}", WebUtility.HtmlEncode(model.PaymentDetail.Passangers[0].LastName))
                                                .Replace("{CRMID}", WebUtility.HtmlEncode(crmID))
                                                .Replace("{logoURL}", GetPortalLogoURL());
                    _emailSender.SendBookingMail(model.PaymentDetail.BillingDetails.ContactDetail.Email,
                        failedTicketBookingTemplate, null, null, 50, "Flight Booking Failed");
                }
                #endregion:



                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in sending email for CRMID " + crmID + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// When set, takes priority over the current request's Referer header in GetPortalLogoURL.
        /// </summary>
        private string _portalReferer;

        private string GetPortalLogoURL()
        {
            string referURL = _portalReferer ?? Request.Headers["referer"].ToString();
            _logger.LogInformation("Portal checking while sending email : " + referURL);
            // TrimEnd removes every trailing slash before domain extraction, and the domain is
            // lower-cased and trimmed so the switch matches regardless of case.
            referURL = referURL.TrimEnd('/');
            string Domain = HelperFunctions.GetDomain(referURL).ToLower().Trim();
            // Two known domains map to their own logos; every other domain, including an empty
            // one, falls back to the same logo as the first case.
            switch (Domain)
            {
                case "portal-one.example":
                    return "https://cdn.portal-one.example/Mailer/portal_one_logo.png";

                case "portal-two.example":
                    return "https://www.portal-two.example/images/logo.webp";

                default: return "https://cdn.portal-one.example/Mailer/portal_one_logo.png";
            }
        }
        #endregion
    }

}
