/*
 * Exposes the booking endpoints for the KiwiTBO supplier: buying a ticket, receiving the
 * supplier's confirmation webhook, saving traveller ticket data, and downloading search logs as
 * Excel files. Buy stamps the request with caller details and passes it to
 * _kiwiBroker.ProcessBooking. It then copies contract, passenger and contact data onto the
 * response. When payment details are present, it saves the booking to the CRM, records the sale
 * and notes, and emails the customer. The webhook and traveller endpoints look up an existing CRM
 * booking and hand the payload to _kiwiBroker. The log endpoints share one pattern: fetch the
 * bytes, return 400 when there are none, otherwise stream an .xls attachment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;
using ServiceUtility;
using ServiceUtility.AmadeusRef;
using ServiceUtility.BookingServices.BRBService;
using ServiceUtility.DTO;
using ServiceUtility.Helpers;
using ServiceUtility.Kiwi;
using ServiceUtility.Payments.ConnexPay;
using ServiceUtility.RapidOApi;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Zop.GDS.Payments.ConnexPay.Models.Sales;
using ServiceUtility.Services;
using Microsoft.Extensions.Hosting;
using PuppeteerSharp;
using System.IO;
using CoreDbUtility.CRMAPIModel;
using ServiceUtility.Kiwi.Models;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        #region Buy Air Ticket

        /// <summary>
        /// Method is called when booking is booked. It stores booking response to the booking object and send confirmation email if booking is success.
        /// </summary>
        /// <param name="request">Booking request object</param>
        /// <returns>Booking Details</returns>
        [HttpPost]
        [Route("Buy")]
        public async Task<BookedFlightDetails> Buy([FromBody] BookingRequest request)
        {
            // Captured once before any supplier call, so every CRM note and the saved request
            // share the same Eastern time stamp; the second argument is the development flag from
            // _env.
            var bookingDateTime = DateTimeConverters.ConvertToEST(DateTime.UtcNow, _env.IsDevelopment());

            // Taken from the forwarded header rather than the socket address; the same value is
            // used both for the country lookup and as request.UserIpAddress.
            var remoteIpAddress = _httpContextAccessor.HttpContext.Request.Headers["X-Forwarded-For"];

            string header = _httpContextAccessor.HttpContext.Request.Headers["User-Agent"].ToString();
            string referer = HttpContext.Request.Headers["referer"].ToString();

            _logger.LogInformation("Referer Found Before => " + referer);
            // Portals 104, 105 and 106 replace the incoming referer with fixed values; any other
            // PortalID keeps the header as received.
            if (request.PortalID == 104)
            {
                referer = "https://www.portal-one.example/in";
            }

            if (request.PortalID == 105)
            {
                referer = "https://www.portal-two.example/in";
            }

            if (request.PortalID == 106)
            {
                referer = "https://www.portal-two.example/es";
            }

            // The lookup result may be null, so PointOfSale is read with ?. and stays null when no
            // country is found.
            var countryName = _gDSMethods.GetUserCountryByIp(remoteIpAddress.ToString());
            //Passing By Ip Address
            request.UserIpAddress = remoteIpAddress;
            request.UserAgent = header;
            request.PointOfSale = countryName?.country;

            if (request.PaymentDetail != null)
            {
                request.UserData = $"{request.PaymentDetail.BillingDetails.ContactDetail.Email}, {request.PaymentDetail.BillingDetails.ContactDetail.ContactNo}, {request.PaymentDetail.CardDetails.CardHolderName}";
            } 

            //Request to Book Air Ticket
            var bookResponse = _kiwiBroker.ProcessBooking(request);

            // A null answer from IsFlightDomestic is treated as international (false).
            bookResponse.IsDomestic = HelperFunctions.IsFlightDomestic(bookResponse) ?? false;

            bookResponse.GDSName = GDS.KiwiTBO.ToString();
            // CRM-originated bookings strip the markup and add the agent's MCO instead, then zero
            // both service fees. For example, TotalPrice 500, _markupPrice 20 and AgentMCO 15 give
            // 500 − 20 + 15 = 495.
            if (request.IsCRMSearch == true)
            {
                request.Contract.TotalPrice = request.Contract.TotalPrice - _markupPrice;
                if (request.AgentMCO > 0)
                {
                    request.Contract.TotalPrice = request.Contract.TotalPrice + Convert.ToDecimal(request.AgentMCO);
                }


                request.Contract.ServiceFee = 0;
                request.ServiceFee = 0;
            }
            // Prefers the time the broker saved the booking, converted to Eastern time, and falls
            // back to the time captured at the start of the request.
            bookResponse.BookingDateTime = bookResponse.SavedBookingTime != null
                ? DateTimeConverters.ConvertToEST((DateTime)bookResponse.SavedBookingTime, _env.IsDevelopment())
                : bookingDateTime;

            bookResponse.Contract = request.Contract;
            bookResponse.Passangers = request.PaymentDetail?.Passangers;
            bookResponse.Email = request.PaymentDetail?.BillingDetails?.ContactDetail?.Email;
            bookResponse.ContactNumber = request.PaymentDetail?.BillingDetails?.ContactDetail?.ContactNo;
            bookResponse.CellCountryCode = request.PaymentDetail?.BillingDetails?.CellCountryCode;
            bookResponse.SaverService = request.SaverService;
            // Checked baggage is reported only when a bag was bought at a positive price; a free
            // or missing bag leaves CheckedBaggage untouched.
            if (request.Baggage != null && request.Baggage.Price > 0)
            {
                bookResponse.CheckedBaggage = new List<BaggageInfo> { request.Baggage };
            }

            // Everything from here on, including CRM saving, payment recording and the customer
            // email, runs only when payment details were sent; otherwise the raw broker response
            // is returned.
            if (request.PaymentDetail != null)
            {
                request.BookingDateTime = bookingDateTime;
                request.GDSName = GDS.KiwiTBO.ToString();
                request.BookingSupplier = GDS.KiwiTBO.ToString();
                request.PCC = GDS.KiwiTBO.ToString();
                // Both supplier identifiers are copied onto the request so SaveInitialBooking can
                // store them with the CRM record.
                request.KiwiBookingId = bookResponse?.KiwiBookingId == null ? null : (int?)bookResponse.KiwiBookingId;
                request.KiwiTransactionId = bookResponse?.TransactionId;
                if (request.Sale != null)
                {
                    request.OrderNumber = request.Sale.OrderNumber;
                }

                // The BRB charge is per passenger. With _brbPrice 5 and FareDetails of 2 and 1
                // passengers, it adds 3 × 5 = 15 as a USD "BRB Service" tax line. The line is
                // appended to existing OtherTaxes or starts a new list.
                if (request.Contract.IsBRBService == true)
                {
                    var pax = bookResponse.Contract.FareDetails.Sum(x => x.NOOFPax);
                    if (bookResponse.Contract.OtherTaxes != null && bookResponse.Contract.OtherTaxes.Any())
                    {
                        bookResponse.Contract.OtherTaxes.Add(new TermsRouterTax
                        {
                            Amount = _brbPrice * pax,
                            Currency = "USD",
                            Name = "BRB Service"
                        });
                    }
                    else
                    {
                        bookResponse.Contract.OtherTaxes = new List<TermsRouterTax>
                        {
                            new TermsRouterTax
                            {
                                Amount = _brbPrice * pax,
                                Currency = "USD",
                                Name = "BRB Service"
                            }
                        };
                    }
                    // The same per-passenger BRB amount is added to the request total, so the
                    // saved booking price includes it.
                    request.Contract.TotalPrice += _brbPrice * pax;
                }

                // The CRM record is created before the supplier result is inspected, so failed and
                // price-changed bookings are also stored and receive notes.
                var bookingId = await _crmService.SaveInitialBooking(request);
                request.CRMId = bookingId.ToString();
                // Both summaries depend on request.CRMId set just above, so they must follow
                // SaveInitialBooking.
                _gDSMethods.SavePriceSummary(request);
                _gDSMethods.SaveMerchantSummary(request);

                // The sale is recorded whatever its status. Only a status containing "approved"
                // (case-insensitive) marks ConnexPay as a charged supplier. The note states
                // success or failure and includes the sale Guid and the card's last four digits
                // and type.
                if (request.Sale != null)
                {
                    await _connexPaySaleService.SavePaymentTransaction(request.Sale, request);
                    if (request.Sale.Status.ToLower().Contains("approved"))
                    {
                        _valsaRioService.UpdateChargedSuppliers(bookingId, "ConnexPay");
                    }

                    var bookingNote = new BookingNotes
                    {
                        BookingId = bookingId,
                        Note = $"<strong>Payment was {(request.Sale.Status.ToLower().Contains("approved") ? "SuccessFull" : "Failed")}: {request.Sale.Guid} <br /> Card Last 4 digit: {request.Sale.Card.Last4} <br /> Card Type: {request.Sale.Card.CardType}</strong>",
                        CreatedOn = bookingDateTime
                    };
                    await _crmService.AddBookingNote(bookingNote);
                }

                // A supplier error is written to the CRM as a note and returned at once, skipping
                // the success note, BRB saving and email.
                if (bookResponse.IsBookingError)
                {
                    var note = new BookingNotes
                    {
                        BookingId = bookingId,
                        Note = $"<strong>{bookResponse.Error}</strong>",
                        CreatedOn = bookingDateTime
                    };
                    await _crmService.AddBookingNote(note);
                    return bookResponse;
                }

                // A changed price returns without any further note, so the caller can present the
                // new fare.
                if (bookResponse.IsPriceChanged)
                {
                    return bookResponse;
                }

                // The booking is treated as not made only when both the supplier booking id and
                // the session id are missing; either one alone lets processing continue.
                if (bookResponse.BookingId <= 0 && string.IsNullOrEmpty(bookResponse.SessionId))
                {
                    return bookResponse;
                }

                // From here the response carries the CRM booking id instead of the supplier's id.
                bookResponse.BookingId = bookingId;
                var initialPaymentNote = new BookingNotes
                {
                    BookingId = bookingId,
                    Note = $"<strong>Booking Sucessfull with BookingId: {bookingId}</strong>",
                    CreatedOn = bookingDateTime
                };
                await _crmService.AddBookingNote(initialPaymentNote);

                request.CRMId = bookingId.ToString();

                // The BRB service is saved against the CRM booking only after the booking is known
                // to have succeeded.
                if (request.Contract.IsBRBService == true)
                {
                    _brbService.SaveService(null, bookingId);
                }

                #region Send Email

                request.CRMId = bookingId.ToString();

                // CRM bookings report zero service fee on the response as well as on the request.
                if (request.IsCRMSearch == true)
                {
                    bookResponse.ServiceFee = 0;
                    bookResponse.Contract.ServiceFee = 0;
                }

                // The confirmation email goes only to customers booking outside the CRM; it uses
                // the CRM id as the booking reference.
                if (request.IsCRMSearch != true)
                {
                    _gDSEmailFunctions.SendEmailToCustomer(request, "", request.CRMId, request.PortalID);
                }

                #endregion
            }

            return bookResponse;
        }

        /// <summary>
        /// Saves the travellers' ticket information for the booking identified by its Kiwi booking id.
        /// </summary>
        /// <param name="requestJson">Confirm booking request as JSON</param>
        /// <returns>Acknowledgement message</returns>
        [HttpPost]
        [Route("UpdateTestTraveller")]
        public async Task<IActionResult> UpdateTravellers([FromBody] object requestJson)
        {
            // The body arrives as an untyped object. It is serialized to JSON text with
            // System.Text.Json, then read back into ConfirmBookingRequest with Newtonsoft.
            var data = JsonSerializer.Serialize(requestJson);
            _logger.LogInformation("Submitted Request " + data);
            var request = Newtonsoft.Json.JsonConvert.DeserializeObject<ConfirmBookingRequest>(data);
            _logger.LogInformation("Fetching booking information with Kiwi Booking Id" + request.BookingId.ToString());
            // BookingId in the payload is the supplier's booking id; it is used to find the
            // matching CRM booking before the traveller tickets are saved.
            var booking = await _crmService.GetBookingDetailByKiwiId((int)request.BookingId);
            _kiwiBroker.SaveTravellerTicketsInfo(booking, request);
            return Ok("Webhook recorded at our end.");
        }

        /// <summary>
        /// Webhook called by Kiwi to confirm a booking. It records the request and updates the booking status.
        /// </summary>
        /// <param name="requestJson">Webhook request as JSON</param>
        /// <returns>Acknowledgement message</returns>
        [HttpPost]
        [Route("confirmation")]
        public async Task<IActionResult> ConfirmWebhook(object requestJson)
        {
            _logger.LogInformation("Webhook received. JSON is:\n");

            // The raw payload is stored as a note on a fixed booking id before any validation, so
            // even null payloads leave a record.
            await _crmService.AddBookingNote(new BookingNotes
            {
                BookingId = 104110,
                Note = $"<strong>woob hook request {JsonSerializer.Serialize(requestJson)}</strong>",
                CreatedOn = DateTime.UtcNow
            });
            // convert json object to string
            var data = JsonSerializer.Serialize(requestJson);

            // throw bad request if there is no data
            if (requestJson is null)
                return BadRequest("Data is null");
            _logger.LogInformation(data);
            // The broker receives the payload as a JSON string and returns the matching booking,
            // or null when none is found, which becomes a 400 response.
            var booking = await _kiwiBroker.Confirm(data);

            if (booking is null)
            {
                return BadRequest("Booking not found in our system, we'll figure it out soon.");
            }
            
            // Both a confirmed status and any other status answer 200; only the message text tells
            // them apart.
            if (booking.FinalBookingStatus == PaymentStatus.Confirmed.ToString())
            {
                return Ok("Booking successfully done");
            }

            _logger.LogInformation("Webhook updated booking status:");
            return Ok("Webhook recorded at our end.");
        }

        /// <summary>
        /// Returns kiwi search logs for test cases
        /// </summary>
        /// <param name="searchId">Search Id</param>
        /// <returns>Kiwi Logs Object</returns>
        [HttpGet]
        [Route("KiwiLogs")]
        public IActionResult KiwiLogs([FromQuery] string searchId)
        {
            // A null result from the broker means there are no logs for that search id and yields
            // 404; otherwise the logs are returned as JSON.
            var logs = _kiwiBroker.GetKiwiLogs(searchId);

            if (logs == null)
            {
                return NotFound();
            }

            return new JsonResult(logs);
        }

        /// <summary>
        /// Download kiwi logs
        /// </summary>
        /// <returns>downloaded file to path</returns>
        [HttpGet]
        [Route("logs/kiwi/{searchId}")]
        public ActionResult KiwiSearchLogs(string searchId)
        {
            // The broker builds the workbook bytes; null means no logs exist for the search id.
            var excelByte = _kiwiBroker.KiwiLogsExcel(searchId);

            if (excelByte == null)
            {
                return BadRequest("Logs not found");
            }

            // The file name carries only the current year, so every download in a year gets the
            // same name, for example KiwiSearchLogs followed by the year and .xls.
            HttpContext.Response.Headers.Add("content-disposition", "attachment; filename=KiwiSearchLogs" + DateTime.Now.Year + ".xls");

            Response.ContentType = "application/vnd.ms-excel";

            return File(excelByte, "application/vnd.ms-excel");
        }

        /// <summary>
        /// Download amadeus logs
        /// </summary>
        /// <returns>downloaded file to path</returns>
        [HttpGet]
        [Route("logs/amadeus/{searchId}")]
        public ActionResult AmadeusSearchLogs(string searchId)
        {
            // Same flow as the Kiwi download, but the bytes come from _amadeusBrokerService for
            // the given search id.
            var excelByte = _amadeusBrokerService.AmadeusLogsExcel(searchId);

            if (excelByte == null)
            {
                return BadRequest("Logs not found");
            }
            HttpContext.Response.Headers.Add("content-disposition", "attachment; filename=AmadeusSearchLogs" + DateTime.Now.Year + ".xls");

            Response.ContentType = "application/vnd.ms-excel";

            return File(excelByte, "application/vnd.ms-excel");
        }

        /// <summary>
        /// Downloads one workbook built by _gDSMethods from the search logs merged for the given
        /// search id. It returns 400 when no logs are found, otherwise an .xls attachment named
        /// Final plus the current year.
        /// </summary>
        [HttpGet]
        [Route("logs/final/{searchId}")]
        public ActionResult MergedLogs(string searchId)
        {
            var excelByte = _gDSMethods.GetMergedSearchLogsToExcel(searchId);

            if (excelByte == null)
            {
                return BadRequest("Logs not found");
            }

            HttpContext.Response.Headers.Add("content-disposition", "attachment; filename=Final" + DateTime.Now.Year + ".xls");

            Response.ContentType = "application/vnd.ms-excel";

            return File(excelByte, "application/vnd.ms-excel");
        }

        #endregion
    }
}
