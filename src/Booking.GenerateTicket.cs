/*
 * Handles the ticket-generation POST for a booking that was already initialised and priced. It
 * accepts the call only when the referer header exactly matches a fixed list of origins. It then
 * decrypts the id into a transaction id, portal id, CRM booking id and optional gateway name, and
 * loads the stored booking record. For a record that has no PNR yet, it rebuilds the booking
 * request, checks the price, verifies the payment for some portals and creates one PNR, or one per
 * trip. It then writes the outcome to the CRM and awaits a background task that queues the
 * confirmation email and records return-trip PNRs. The request and bookingResponse objects are
 * mutated step by step throughout, and the broker call can replace bookingResponse, so the order
 * of the assignments matters.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using CoreDbUtility;
using CoreDbUtility.CRMAPIModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using ServiceUtility;
using ServiceUtility.DTO;
using ServiceUtility.Emailer;
using ServiceUtility.Helpers;
using ServiceUtility.Settings;
using Selletia.GDS.Payments.Enums;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        //generate ticket.
        [HttpPost("GenerateTicket")]
        public async Task<BookedFlightDetails> GenerateTicket(string id = "")
        {
            // This outer try only rethrows with the stack trace kept. Failures before the inner
            // try, such as a bad id that can't be decrypted or has too few fields, reach the
            // caller as exceptions rather than as an error response.
            try
            {
                // When the header is absent, ToString on the empty header value gives an empty
                // string, which matches no entry, so the call is rejected.
                string referer = HttpContext.Request.Headers["referer"].ToString();
                // List.Contains compares whole strings ordinally and case-sensitively, so the
                // trailing slash and any path must match exactly. A referer that adds a path after
                // a listed origin is rejected, and an entry that includes a path only matches that
                // exact string.
                var allPortalOrigin = new List<string>() {
                    "https://www.portal-one.example/",
                    "https://staging.portal-one.example/",
                    "https://www.portal-two.example/",
                    "https://www.portal-three.example/",
                    "https://assets.portal-four.example/",
                    "https://uat.portal-three.example/",
                    "https://www.portal-five.example/",
                    "https://staging.portal-two.example/",
                    "https://www.portal-six.example/",
                    "https://www.portal-two-au.example/",
                    "https://staging.portal-five.example/",
                    "https://staging.portal-six.example/",
                    "https://staging.portal-three.example/",
                    "http://localhost:3000/",
                    "https://staging.portal-three-au.example/",
                    "https://www.portal-three-au.example/",
                    "https://staging.portal-seven.example/",
                    "https://www.portal-seven.example/",
                    "https://www.portal-three.example/in",
                    "https://stg.portal-one.example/",
                    "https://uat.portal-one.example/",
                    "https://staging.portal-two-au.example/",
                    "https://www.portal-two-au.example/",
                    "https://staging.portal-eight.example/",
                    "https://www.portal-eight.example/"
                };
                // On a mismatch the method logs, mails the error text and returns null, which
                // ASP.NET Core by default writes as a 204 No Content response instead of a
                // BookedFlightDetails body.
                if (allPortalOrigin.Contains(referer) == false)
                {
                    var strError = "Error => GenerateTicket => Referer not matched : Someone tried to hack the generate ticket method : Referer = " + referer;
                    _logger.LogError(strError);
                    _emailSender.SendErrorMail(strError);
                    return null;
                }
                // URL decoding turns '+' into a space, so spaces are put back as '+' before
                // decryption. Without this, a token containing '+' would not decrypt.
                id = id.Replace(" ", "+");
                // The decrypted text is underscore-separated: index 0 is the transaction id, 1 the
                // portal id, 2 the CRM booking id and an optional 3 the payment gateway name. For
                // example "T1_50_1234_G" yields txnId "T1", portalId "50", crmId "1234" and
                // gateway "G". Fewer than three parts throws IndexOutOfRangeException outside the
                // inner try.
                var ticketResult = DecryptStringAES.DecryptByAES(id).Split('_');
                var txnId = ticketResult[0];
                var portalId = ticketResult[1];
                var crmId = ticketResult[2];
                // This object is returned on early exits and by the catch block. The broker call
                // further down can replace it with a new instance.
                var bookingResponse = new BookedFlightDetails();
                bookingResponse.GDSName = GDS.Amadeus.ToString();
                // From here on, any exception is logged with the transaction and portal ids and
                // turned into a response with IsBookingError set, instead of being thrown.
                try
                {
                    // crmId must be numeric; otherwise Convert.ToInt32 throws and the inner catch
                    // returns a booking error.
                    var paymentRecord = await _crmService.GetBookingDetailById(Convert.ToInt32(crmId));
                    // Booking only proceeds for an existing record with a blank PNR whose
                    // ProcessCompleted is not true, so null counts as not completed. A repeated
                    // call for a record that already holds a PNR or is marked completed falls to
                    // the else branch with IsBookingError set.
                    if (paymentRecord != null && string.IsNullOrWhiteSpace(paymentRecord.Pnr) && paymentRecord.ProcessCompleted != true)
                    {
                        // The stored fare-verification response supplies the reference total for
                        // the price check and the PNR that later becomes PriceChangePNR.
                        var fareQuoteRespnse = JsonConvert.DeserializeObject<BookedFlightDetails>(paymentRecord.VerifyFlightResponse);
                        var request = JsonConvert.DeserializeObject<BookingRequest>(paymentRecord.BookingRequest);
                        // This first fill of the response matters for the early returns (price
                        // mismatch, failed portal-100 payment). The same fields are copied again
                        // after booking, because the broker call may have replaced
                        // bookingResponse.
                        bookingResponse.Contract = request.Contract;
                        bookingResponse.Passangers = request.PaymentDetail.Passangers;
                        bookingResponse.Email = request.PaymentDetail?.BillingDetails?.ContactDetail?.Email;
                        bookingResponse.ContactNumber = request.PaymentDetail?.BillingDetails?.ContactDetail?.ContactNo;
                        bookingResponse.BookingDateTime = DateTimeConverters.ConvertToEST(DateTime.UtcNow, _env.IsDevelopment());
                        bookingResponse.CellCountryCode = request.PaymentDetail?.BillingDetails?.CellCountryCode;
                        // When no vendor is configured for the portal, Engine falls back to the
                        // enum default and Supplier to an empty string. EngineId is parsed through
                        // its string form, so a numeric id maps to the EngineType member with that
                        // value.
                        var portalVendorDetail = HelperFunctions.GetVenderDetailByPortal(int.Parse(portalId));
                        request.Contract.Engine = (portalVendorDetail != null) ? (EngineType)Enum.Parse(typeof(EngineType), portalVendorDetail.EngineId.ToString()) : default(EngineType);
                        request.Contract.Supplier = (portalVendorDetail != null) ? portalVendorDetail.Vender : "";
                        // The integer PortalID on the request drives the later numeric portal
                        // checks, while the earlier checks compare the string portalId.
                        request.PortalID = int.Parse(portalId);
                        request.CRMId = crmId;
                        bookingResponse.WebCheckIn = request.WebCheckIn;
                        bookingResponse.SaverService = request.SaverService;
                        bookingResponse.SitTogether = request.SitTogether;
                        bookingResponse.SelectedDepartBaggage = request.SelectedDepartBaggage;
                        bookingResponse.SelectedReturnBaggage = request.SelectedReturnBaggage;
                        bookingResponse.SelectedDepartCarryOnBaggage = request.SelectedDepartCarryOnBaggage;
                        bookingResponse.SelectedReturnCarryOnBaggage = request.SelectedReturnCarryOnBaggage;
                        bookingResponse.ServiceFee = request.Contract.ServiceFee;
                        // The request and response both take the booking date stored in the CRM
                        // record, overriding the current time set just above.
                        request.BookingDateTime = paymentRecord.BookingDate;
                        bookingResponse.BookingDateTime = paymentRecord.BookingDate;

                        //price check
                        bool discountAdded = false;
                        // The requested total plus any positive discount must not be below the
                        // verified total. Example: requested 950 with discount 50 gives 1000; a
                        // verified 1000 passes, while a verified 1020 fails. A negative or null
                        // discount adds 0.
                        if (request.Contract.TotalPrice + (request.Discount > 0 ? request.Discount : 0) < fareQuoteRespnse.Contract.TotalPrice && !discountAdded)
                        {
                            // Only portal "50" acts on a failed price check. For every other
                            // portal a lower price falls through and booking continues.
                            if (portalId == "50")
                            {
                                //to catch the Someone try to hack the price in source code and book with less price.
                                var strError = $"Error => GenerateTicket => Price not matched : Someone tried to hack the generate ticket method: {request.PaymentDetail.Passangers[0].FirstName} {request.PaymentDetail.BillingDetails.ContactDetail} {request.Contract.Trips[0].ListOfFlight[0].FromCode}";
                                _logger.LogError(strError);
                                _logger.LogError($"Requested Price: {request.Contract.TotalPrice}, Discount: {(request.Discount > 0 ? request.Discount : 0)}, fareQuoteRespnse:{fareQuoteRespnse.Contract.TotalPrice}");
                                _emailSender.SendErrorMail(strError);
                                // The response is flagged and the remark set, and the method
                                // returns before any payment verification, booking or CRM note.
                                bookingResponse.IsBookingError = true;
                                request.Remarks = "Price Not Matched";
                                if (discountAdded)
                                {
                                    SendPendingBooking(request);
                                }
                                _emailSender.SendErrorMail("GenerateTicket=> Price Not Matched", "Error Occured in GenerateTicket=> Price Not Matched");

                                return bookingResponse;
                            }
                        }

                        // The integer booking id is reused for every CRM note, payment-history
                        // update and traveller PNR update below.
                        var bookingId = Convert.ToInt32(crmId);
                        var currentPaymentGateway = string.Empty;
                        // The gateway name is optional. Without a fourth field it stays empty, so
                        // none of the portal-50 gateway branches match and the payment is treated
                        // as unverified.
                        if (ticketResult.Count() > 3)
                        {
                            currentPaymentGateway = ticketResult[3];
                        }

                        #region payment verify
                        // Payment is verified only for portals 50, 100 and 91, and for 91 only
                        // when the gateway field names one particular gateway. Any other portal
                        // goes straight on to booking without verification.
                        if (portalId == "50")
                        {
                            // Each gateway service returns a reference string. The name match is
                            // ordinal and case-sensitive against the enum member name, and at most
                            // one branch applies.
                            var paymentSuccess = string.Empty;
                            if (currentPaymentGateway.Equals(PaymentGateways.PhonePe.ToString()))
                            {
                                paymentSuccess = await _phonePeService.PhonePeStatusCheck(txnId);
                            }
                            if (currentPaymentGateway.Equals(PaymentGateways.PayU.ToString()))
                            {
                                paymentSuccess = await _payuService.VerifyPayment(txnId);
                            }
                            if (currentPaymentGateway.Equals(PaymentGateways.Pinelabs.ToString()))
                            {
                                paymentSuccess = await _pinLabService.VerifySignature(txnId);
                            }
                            // A null or empty reference means the payment is not confirmed. A CRM
                            // note is written and a fresh response with only IsPaymentError set is
                            // returned, so none of the fields filled above reach the caller.
                            if (string.IsNullOrEmpty(paymentSuccess))
                            {
                                await _crmService.AddBookingNote(new BookingNotes
                                {
                                    Note = $"Generate ticket tried without payment",
                                    BookingId = bookingId,
                                    CreatedOn = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment()),
                                });
                                return new BookedFlightDetails
                                {
                                    IsPaymentError = true
                                };
                            }
                            else
                            {
                                // On success the transaction id and the bank reference are noted
                                // in the CRM, the reference is saved to the payment history and
                                // the charged-supplier record is updated with the gateway name.
                                await _crmService.AddBookingNote(new BookingNotes
                                {
                                    Note = $"<strong>Payment is completed with transactionId =>{txnId} & Bank Reference Number => {paymentSuccess}</strong>",
                                    BookingId = bookingId,
                                    CreatedOn = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment())
                                });
                                await _crmService.UpdatePaymentHistory(paymentSuccess, bookingId);
                                this._valsaRioService.UpdateChargedSuppliers(bookingId, currentPaymentGateway);
                                paymentSuccess = null;
                            }
                        }
                        else if (portalId == "100")
                        {
                            // The verification result is a tuple whose Item1 holds the search
                            // results for the sale's order number. A null Sale passes a null order
                            // number.
                            var paymentSuccess = _connexPaySaleService.VerifyTransaction(request.Sale?.OrderNumber).Result;
                            // The checks run left to right, so a null Item1 or an empty result
                            // list short-circuits before indexing. Only the first result's status
                            // is tested, lower-cased, for the substring "approved": "Approved"
                            // passes and "Declined" fails.
                            if (paymentSuccess.Item1 == null || paymentSuccess.Item1.TotalResults == 0 || paymentSuccess.Item1.SearchResultDTO.Count == 0 || (paymentSuccess.Item1.SearchResultDTO[0].Status.ToLower()).IndexOf("approved") == -1)
                            {
                                bookingResponse.IsBookingError = true;

                                // CRMId was set from crmId above and crmId already parsed as an
                                // integer, so the note is written whenever this branch is reached.
                                if (!string.IsNullOrEmpty(request.CRMId))
                                {
                                    await _crmService.AddBookingNote(new BookingNotes
                                    {
                                        Note = $"Booking Attempt without actual payment",
                                        BookingId = Convert.ToInt32(request.CRMId),
                                        CreatedOn = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment()),
                                    });
                                }

                                // Unlike the portal-91 failure, this returns the partially filled
                                // bookingResponse with IsBookingError set but IsPaymentError left
                                // unset.
                                return bookingResponse;
                            }
                            else
                            {
                                // On approval, the first search result's incoming transaction code
                                // is stored as the payment reference.
                                await _crmService.UpdatePaymentHistory(paymentSuccess.Item1.SearchResultDTO.First().IncomingTransactionCode, bookingId);
                                this._valsaRioService.UpdateChargedSuppliers(bookingId, currentPaymentGateway);
                            }
                        }
                        else if (portalId == "91")
                        {
                            if (currentPaymentGateway.Equals(PaymentGateways.ConnexPay.ToString()))
                            {
                                // PortalId.Value throws when the contract's PortalId is null; the
                                // inner catch then returns a booking error.
                                var paymentSuccess = await _connexPaySaleService.VerifyTransaction(request.Sale?.OrderNumber, request.Contract.PortalId.Value);
                                if (paymentSuccess.Item1 == null || paymentSuccess.Item1.TotalResults == 0 || paymentSuccess.Item1.SearchResultDTO.Count == 0 || (paymentSuccess.Item1.SearchResultDTO[0].Status.ToLower()).IndexOf("approved") == -1)
                                {
                                    bookingResponse.IsBookingError = true;

                                    if (!string.IsNullOrEmpty(request.CRMId))
                                    {
                                        await _crmService.AddBookingNote(new BookingNotes
                                        {
                                            Note = $"Booking Attempt without actual payment for Connex Pay",
                                            BookingId = Convert.ToInt32(request.CRMId),
                                            CreatedOn = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment()),
                                        });

                                    }
                                    // A fresh response with both error flags set is returned,
                                    // dropping the booking details filled earlier.
                                    return new BookedFlightDetails
                                    {
                                        IsBookingError = true,
                                        IsPaymentError = true
                                    };
                                }
                                else
                                {
                                    await _crmService.UpdatePaymentHistory(paymentSuccess.Item1.SearchResultDTO.First().IncomingTransactionCode, bookingId);
                                    this._valsaRioService.UpdateChargedSuppliers(bookingId, currentPaymentGateway);
                                }
                            }
                        }
                        #endregion

                        _logger.LogInformation("Booking process starting with PNR : " + fareQuoteRespnse.PNR);
                        request.PriceChangePNR = fareQuoteRespnse.PNR;
                        bool processPNR = false;
                        // PNR creation runs only for portals 50 and 100, or 91 with
                        // IsLORRIRIADomestic true. For any other portal no booking call is made,
                        // and the response keeps its first-fill values and goes through the
                        // success path below.
                        if (request.PortalID == 50 || request.PortalID == 100 || (request.PortalID == 91 && request.Contract.IsLORRIRIADomestic == true))
                        {
                            processPNR = true;
                        }

                        _logger.LogInformation($"BookFlight => Before creating a PNR processPNR: {processPNR}");
                        var multiplePnrList = new List<string>();
                        if (processPNR)
                        {
                            if (request.Contract.IsLORRIRIADomestic == true)
                                request.Contract.Supplier = Suppliers.Indigo.ToString();

                            // Per-trip booking applies only to portals 50 and 91. Portal 100, or a
                            // request without IsDifferentFlights, books everything in one broker
                            // call.
                            if (request.IsDifferentFlights == true && (request.PortalID == 50 || request.PortalID == 91))
                            {
                                foreach (var trip in request.Contract.Trips)
                                {
                                    // A JSON round trip gives an independent copy of the request,
                                    // so setting one trip and that trip's price on the clone
                                    // leaves the original request's trips and total intact for
                                    // later steps.
                                    var requestCloned = JsonConvert.SerializeObject(request);
                                    var clonedRequest = JsonConvert.DeserializeObject<BookingRequest>(requestCloned);
                                    clonedRequest.Contract.Trips = new List<Trip> { trip };
                                    clonedRequest.Contract.TotalPrice = trip.TripTotalPrice;

                                    // The trip's GdsName picks the service. A trip matching the
                                    // GDS default name is booked through the broker service and
                                    // returns a full response; any other trip goes to MultiTicket,
                                    // which returns only a PNR string.
                                    if (clonedRequest.Contract.Trips.First().GdsName == GDS.Amadeus.ToString())
                                    {
                                        // Each broker call replaces bookingResponse, so after the
                                        // loop it holds the last broker result. The first empty
                                        // PNR stops the loop and returns, and PNRs already created
                                        // for earlier trips stay in their CRM notes.
                                        bookingResponse = await _amadeusBrokerService.BookFlight(clonedRequest);
                                        if (bookingResponse.PNR.IsNullOrEmpty())
                                        {
                                            bookingResponse.IsBookingError = true;
                                            await _crmService.AddBookingNote(Convert.ToInt32(crmId), $"Error in GDS PNR Creation for : { bookingId}");
                                            _logger.LogInformation($"Error in GDS PNR Creation for : { bookingId}");
                                            return bookingResponse;
                                        }
                                        await _crmService.AddBookingNote(Convert.ToInt32(crmId), "GDS PNR : " + bookingResponse.PNR);
                                        multiplePnrList.Add(bookingResponse.PNR);
                                    }
                                    else
                                    {
                                        var pnr = await _indigoService.MultiTicket(clonedRequest);
                                        if (pnr.IsNullOrEmpty())
                                        {
                                            bookingResponse.IsBookingError = true;
                                            await _crmService.AddBookingNote(Convert.ToInt32(crmId), $"Error in Indigo PNR Creation for : { bookingId}");
                                            _logger.LogInformation($"Error in Indigo PNR Creation for : { bookingId}");
                                            return bookingResponse;
                                        }
                                        await _crmService.AddBookingNote(Convert.ToInt32(crmId), "Indigo PNR : " + pnr);
                                        multiplePnrList.Add(pnr);
                                        pnr = null;
                                    }

                                }
                                // Only the first and last PNRs are joined. Two trips "A" and "B"
                                // give "A,B", a single trip "A" gives "A,A", and with three trips
                                // the middle PNR is dropped. An empty trip list makes First throw,
                                // which the inner catch turns into a booking error.
                                bookingResponse.PNR = multiplePnrList.First() + "," + multiplePnrList.Last();
                            }
                            else
                            {
                                // The single-call path replaces bookingResponse with the broker's
                                // result, including its PNR, price-change and sold-out flags.
                                bookingResponse = await _amadeusBrokerService.BookFlight(request);
                            }
                        }

                        // These request and response fields are set again because bookingResponse
                        // may now be the broker's object. This overwrites whatever the broker
                        // returned for these fields.
                        request.PaymentId = txnId;
                        request.CRMId = crmId;
                        request.PortalID = Convert.ToInt32(portalId);
                        bookingResponse.Contract = request.Contract;
                        bookingResponse.Passangers = request.PaymentDetail.Passangers;
                        bookingResponse.Email = request.PaymentDetail?.BillingDetails?.ContactDetail?.Email;
                        bookingResponse.ContactNumber = request.PaymentDetail?.BillingDetails?.ContactDetail?.ContactNo;
                        bookingResponse.BookingDateTime = DateTimeConverters.ConvertToEST(DateTime.UtcNow, _env.IsDevelopment());
                        bookingResponse.CellCountryCode = request.PaymentDetail?.BillingDetails?.CellCountryCode;
                        bookingResponse.BookingId = Convert.ToInt64(crmId);
                        bookingResponse.WebCheckIn = request.WebCheckIn;
                        bookingResponse.SaverService = request.SaverService;
                        bookingResponse.SitTogether = request.SitTogether;
                        bookingResponse.SelectedDepartBaggage = request.SelectedDepartBaggage;
                        bookingResponse.SelectedReturnBaggage = request.SelectedReturnBaggage;
                        bookingResponse.SelectedDepartCarryOnBaggage = request.SelectedDepartCarryOnBaggage;
                        bookingResponse.SelectedReturnCarryOnBaggage = request.SelectedReturnCarryOnBaggage;
                        bookingResponse.ServiceFee = request.Contract.ServiceFee;
                        // The error flag is reset here. Only the processPNR branch below can set
                        // it back to true.
                        bookingResponse.IsBookingError = false;
                        bookingResponse.SelectedSeats = request.Seat;
                        request.Remarks = $"Booking Sucessfull with BookingId: {bookingResponse.BookingId}";
                        //the booking date need to be same which is inserted on initialize.
                        bookingResponse.BookingDateTime = paymentRecord.BookingDate;

                        if (processPNR)
                        {
                            // Success needs no price change, no sell-out and a non-empty PNR. In
                            // the per-trip path the PNR is the joined string, so it is non-empty
                            // once every trip has produced a PNR.
                            if (bookingResponse.IsPriceChanged == false && bookingResponse.SoldOut == false && string.IsNullOrEmpty(bookingResponse.PNR) == false)
                            {
                                bookingResponse.IsBookingError = false;
                                request.Remarks = $"Booking Sucessfull with PNR: {bookingResponse.PNR}";
                                _logger.LogInformation($"GenerateTicket => Updating Booking History, PortalID=> {portalId}, CRMID=> {crmId}, PNR =>{bookingResponse.PNR} ");
                                // The booking is updated with the PNR and the booking reference
                                // number, and the PNR is also added to the PNR history.
                                await _crmService.UpdateCurrentBooking(Convert.ToInt32(crmId), bookingResponse.PNR, bookingResponse.BookingReferenceNumber);
                                await _crmService.AddPNRHistory(Convert.ToInt32(crmId), bookingResponse.PNR);
                                List<string> pnrMulti = new List<string>();
                                // pnrMulti always gets two entries. It takes the first and last
                                // per-trip PNRs, or the single PNR twice; portal 100 with
                                // IsDifferentFlights has an empty list and so takes the else
                                // branch.
                                if (request.IsDifferentFlights == true && multiplePnrList.Count > 0)
                                {
                                    pnrMulti.Add(multiplePnrList.First());
                                    pnrMulti.Add(multiplePnrList.Last());
                                }
                                else
                                {
                                    pnrMulti.Add(bookingResponse.PNR);
                                    pnrMulti.Add(bookingResponse.PNR);
                                }
                                _crmService.UpdateTravellersTicketPNR(pnrMulti, bookingId);
                                _logger.LogInformation($"Booking process completed and starting processing to send data to CRM and email");
                                bookingResponse.IsBookingError = false;
                            }
                            else
                            {
                                // FirstOrDefault and LastOrDefault on an empty PNR list give null,
                                // which the interpolation prints as empty text.
                                request.Remarks = $"Booking couldn't be completed [IsPriceChanged] => {bookingResponse.IsPriceChanged}, [SoldOut] => {bookingResponse.SoldOut}, [PNR] =>{bookingResponse.PNR} and multiPNR => {multiplePnrList.FirstOrDefault()},{multiplePnrList.LastOrDefault()}";
                                if (request.IsCRMSearch != true && discountAdded)
                                {
                                    SendPendingBooking(request);
                                }
                                bookingResponse.IsBookingError = true;
                            }
                        }
                        // The discount is copied to the response only when it is positive;
                        // otherwise the response keeps its own value.
                        if (request.Discount != null && request.Discount > 0)
                        {
                            bookingResponse.Discount = request.Discount;
                        }
                        // Email and trip-PNR work runs only for a successful booking, which
                        // includes the portals that skipped PNR creation.
                        if (bookingResponse.IsBookingError == false)
                        {
                            var signUpModel = new SignUpModel()
                            {
                                FirstName = request.PaymentDetail.Passangers.First().FirstName,
                                LastName = request.PaymentDetail.Passangers.First().LastName,
                                Email = request.PaymentDetail.BillingDetails.ContactDetail.Email,
                                PortalId = (Portals)request.PortalID
                            };

                            // For trips whose GdsName matches the NDC name, dates are rewritten in
                            // place as ddMMyy and times as HHmm. This mutates request.Contract,
                            // which bookingResponse.Contract now references, so the email payload
                            // carries the reformatted values. DateTime.Parse uses the current
                            // culture, and an unparseable value throws into the inner catch before
                            // any email is sent.
                            foreach (var trip in request.Contract.Trips)
                            {
                                if (trip.GdsName == GDS.NDC.ToString())
                                {
                                    foreach (var item in trip.ListOfFlight)
                                    {
                                        item.ArrivalDate = DateTime.Parse(item.ArrivalDate).ToString("ddMMyy");
                                        item.DepartureDate = DateTime.Parse(item.DepartureDate).ToString("ddMMyy");
                                        item.ArrivalTime = DateTime.Parse(item.ArrivalTime).ToString("HHmm");
                                        item.DepartureTime = DateTime.Parse(item.DepartureTime).ToString("HHmm");
                                    }
                                }
                            }

                            // The background work is awaited through its continuation. A fault is
                            // logged rather than rethrown, because the continuation completes
                            // normally, so the final CRM note and the return still happen.
                            await Task.Run(() =>
                            {
                                _logger.LogInformation("BookFlight success, sending email started");
                                SettingsRepository settingsRepository = new SettingsRepository();
                                // The anonymous payload holds a reference to bookingResponse, so
                                // the ConfirmationLink set after it is built still appears in the
                                // queued email.
                                var requestBody = new
                                {
                                    email = request.PaymentDetail.BillingDetails.ContactDetail.Email,
                                    name = request.PaymentDetail.BillingDetails.Name,
                                    portalName = ((Portals)request.PortalID).ToString(),
                                    bookingData = bookingResponse,
                                    EmailData = request.EmailResponse
                                };
                                // Passangers.First() throws on an empty list. That faults the
                                // task, which the continuation only logs, so no email is queued.
                                if (bookingResponse != null && bookingResponse.Passangers.First() != null)
                                {
                                    _logger.LogInformation($"Date : {DateTime.Now}");
                                    _logger.LogInformation($"Email : {request.PaymentDetail.BillingDetails.ContactDetail.Email}");
                                    _logger.LogInformation($"Name : {request.PaymentDetail.BillingDetails.Name}");
                                    _logger.LogInformation($"BookingId  : {bookingResponse.BookingId}");
                                    _logger.LogInformation($"Portal : {(Portals)request.PortalID}");
                                    _logger.LogInformation($"Amount : {request.PaymentDetail.TotalAmount}");
                                    _logger.LogInformation($"PNR : {bookingResponse.PNR}");
                                    // The link is the configured base followed by the PNR and the
                                    // numeric portal id. For PNR "A,B" on portal 50, the suffix is
                                    // "A,B&portalId=50".
                                    bookingResponse.ConfirmationLink = settingsRepository.GetSettingData().ConfirmationLink + bookingResponse.PNR + "&portalId=" + (int)((Portals)request.PortalID);
                                }
                                _logger.LogInformation("BookFlight success, sending email ENDED");
                                // Wait blocks the worker thread until the email is queued. A
                                // failure surfaces as a faulted task and is logged by the
                                // continuation.
                                _emailSender.SendEmailViaQueue(EmailRequestTypes.Book, requestBody, request.PortalID).Wait();

                                // Trip PNRs are recorded only when IsLORRIRIADomestic is exactly
                                // false; a null value skips this block.
                                if (request.Contract.IsLORRIRIADomestic == false)
                                {
                                    // One trip gives OneWay; more than one gives Multicity when
                                    // IsMultiCity is set, otherwise Return.
                                    request.Contract.TripType = request.Contract.Trips.Count == 1 ? FlightTripType.OneWay : (request.Contract.IsMultiCity ? FlightTripType.Multicity : FlightTripType.Return);
                                    foreach (var trip in request.Contract.Trips)
                                    {
                                        // In a Return booking, the trip whose first flight has
                                        // sequence number 2 takes the airline PNR of the
                                        // cancellation trip marked "I", read from a JSON copy of
                                        // the cancellation data. If no such trip exists, First
                                        // throws and the continuation logs it.
                                        if (request.Contract.TripType == FlightTripType.Return && trip.ListOfFlight.First().FlightSeqNo == 2)
                                        {
                                            var cancellationClone = JsonConvert.DeserializeObject<ServiceUtility.Cancellation>(JsonConvert.SerializeObject(bookingResponse.Cancellation));
                                            this.UpdateTripReturnPNR(crmId, bookingResponse.Contract, request.PaymentDetail, bookingResponse, request, cancellationClone.Trip.Where(x => x.TripType == "I").First().AirlinePNR, request.PortalID, request.CRMId, request.TripID);
                                        }
                                        else if (trip.ListOfFlight.First().FlightSeqNo == 1 && request.Contract.Trips.Count > 1)
                                        {
                                            // The outbound trip of a multi-trip booking is
                                            // recorded with the booking's own PNR.
                                            UpdateTripReturnPNR(crmId, bookingResponse.Contract, request.PaymentDetail, bookingResponse, request, bookingResponse.PNR, request.PortalID, request.CRMId, request.TripID);
                                        }
                                        else
                                        {
                                            // Any other trip, including the single trip of a
                                            // one-way booking, only logs the contract.
                                            _logger.LogInformation(@"Something went wrong with SeqNo and Request" + JsonConvert.SerializeObject(bookingResponse.Contract));
                                        }
                                    }
                                }
                            }).ContinueWith(t => { if (t.IsFaulted) _logger.LogError(t.Exception, $"GenerateTicket => sending email or updating the trip PNRs failed for CRMID =>{crmId}"); });
                        }

                        // The remark written here is the success or failure text from the PNR
                        // step. For portals that skipped PNR creation, it is the generic success
                        // remark with the booking id.
                        await _crmService.AddBookingNote(Convert.ToInt32(crmId), request.Remarks);
                        return bookingResponse;
                    }
                    else
                    {
                        // This branch covers a missing record, one that already has a PNR and one
                        // marked completed; the caller only sees IsBookingError.
                        _logger.LogInformation($"Process Not Completed => GenerateTicket => TransactionID => {txnId},PortalID => {portalId}, CRMID =>{crmId}");
                        bookingResponse.IsBookingError = true;
                        return bookingResponse;
                    }
                }
                catch (Exception ex)
                {
                    // The returned object may be the broker's response if the failure came after
                    // booking. It is flagged as an error either way.
                    bookingResponse.IsBookingError = true;
                    _logger.LogError(ex, $"Ticket generation failed with Error : {ex.Message} on TransactionID :{txnId} and Portal {portalId}");
                    return bookingResponse;
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows the original exception with its stack trace unchanged.
                throw;
            }
        }
    }
}
