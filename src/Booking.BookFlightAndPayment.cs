/*
 * Runs flight booking on this partial Booking controller: booking with payment, an availability
 * check, and seat and extras lookup. BookFlightAndPayment accepts a request only if its referer is
 * on a fixed list. For some portals it re-checks price and availability, then adds surcharges as
 * extra tax lines and saves the booking. Depending on the portal it then starts a hosted payment,
 * records a card sale the client already made, or returns an encrypted key tying transaction,
 * portal and booking together. The payment step must come after SaveInitialBooking, because every
 * payment record and note uses the booking id it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CoreDbUtility.CRMAPIModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ServiceUtility;
using ServiceUtility.DTO;
using ServiceUtility.Helpers;
using ServiceUtility.Services;
using ServiceUtility.Models;
using Meal = Selletia.GDS.TBO.Entities.SSR.Meal;
using Baggage = Selletia.GDS.TBO.Entities.SSR.Baggage;
using ServiceUtility.BookingServices.BRBService;
using Selletia.GDS.Payments.Enums;
using BookingAPI.Controllers;
using ServiceUtility.BookingServices.Payment;
using Stripe;
using ServiceUtility.Payments.ConnexPay;
using ServiceUtility.Services.PhonePe;
using ServiceUtility.IServices;
using ServiceUtility.BookingServices;
using ServiceUtility.Services.SeatMap;



namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        /// <summary>
        /// Returns one of several shapes through an object result: null on a rejected referer, a
        /// BookedFlightDetails with IsFlightInvalid, IsPriceChanged, IsPaymentError or
        /// IsBookingError set, or a JsonResult carrying a redirect URL or an encrypted key. Callers
        /// must handle all of them.
        /// </summary>
        [HttpPost]
        [Route("BookFlightAndPayment")]
        public async Task<Object> BookFlightAndPayment([FromBody] BookingRequest model)
        {
            #region Validate Referer

            // A missing header becomes an empty string, which then fails the exact-match check
            // below.
            var referer = HttpContext.Request.Headers["referer"].ToString();

            _logger.LogInformation("Referer Found Before => " + referer);

            // For portals 104, 105 and 106, any page under the matching site prefix is collapsed
            // to one fixed locale path so that the list below accepts it. Every other referer must
            // equal a list entry exactly, trailing slash included.
            if (model.PortalID == 104 && referer.StartsWith("https://www.valsarios.example/"))
            {
                referer = "https://www.valsarios.example/in";
            }
            else if (model.PortalID == 105 && referer.StartsWith("https://www.priteza.example/"))
            {
                referer = "https://www.priteza.example/in";
            }
            else if (model.PortalID == 106 && referer.StartsWith("https://www.priteza.example/"))
            {
                referer = "https://www.priteza.example/es";
            }

            // This is a case-sensitive exact comparison against every listed value. On no match,
            // the request is logged and mailed as an error and null is returned before anything is
            // saved.
            if (referer != "https://www.prirono.example/" && referer != "https://staging.prirono.example/" && referer != "https://www.selnovio.example/" && referer != "https://www.valsarios.example/" && referer != "https://assets.brasario.example/" && referer != "https://uat.valsarios.example/" && referer != "https://www.priteza.example/" && referer != "https://staging.selnovio.example/" && referer != "https://www.zopflights.example/" && referer != "https://www.selnovio-au.example/" && referer != "https://staging.priteza.example/" && referer != "https://staging.zopflights.example/" && referer != "https://staging.valsarios.example/" && referer != "http://localhost:3000/" && referer != "https://staging.valsarios-au.example/" && referer != "https://www.valsarios-au.example/" && referer != "https://staging.velsaren.example/" && referer != "https://www.velsaren.example/" && referer != "https://www.valsarios.example/in" && referer != "https://www.priteza.example/in" && referer != "https://www.priteza.example/es" && referer != "https://stg.prirono.example/" && referer != "https://uat.prirono.example/" && referer != "https://staging.selnovio-au.example/" && referer != "https://www.selnovio-au.example/" && referer != "https://staging.eldano.example/" && referer != "https://www.eldano.example/")
            {
                var msg = "Error => BookFlightAndPayment => Referer not matched : Someone tried to hack the generate ticket method : Referer = " + referer;
                _logger.LogError(msg);
                _emailSender.SendErrorMail(msg, "");
                return null;
            }
            _logger.LogInformation("Referer Found After => " + referer);

            #endregion

            // GDSName is overwritten here whatever the client sent, so the saved booking always
            // carries this GDS value.
            model.GDSName = GDS.Galileo_1G.ToString();
            var request = CreateBookingRequest(model.Contract, model.PaymentDetail, null, 0, model.PortalID, model.Discount);
            var modelJson = default(string);

            // Itineraries with more than two trips are rejected before any save; for example, a
            // three-leg multi-city request gets IsFlightInvalid.
            if (request.Contract.Trips.Count > 2)
            {
                _logger.LogInformation($"BookFlighAndPayment => Error in the Trips the counts is {request.Contract.Trips.Count}");
                return new BookedFlightDetails { IsFlightInvalid = true };
            }
            else
            {
                modelJson = JsonConvert.SerializeObject(model);
            }

            var checkFlightAvailablityResponse = default(BookedFlightDetails);

            // Re-verification runs for portals 100 and 50 always. For portal 91 it runs only when
            // the first flight of both the first and the last trip departs from country code
            // "India". In a one-way trip, First and Last are the same trip, so only one check
            // effectively applies.
            if (model.PortalID == 100 || model.PortalID == 50 || (model.PortalID == 91 && model.Contract.Trips.First().ListOfFlight.First().DepartCountryCode == "India" && model.Contract.Trips.Last().ListOfFlight.First().DepartCountryCode == "India"))
            {
                if (model.PortalID == 91)
                {
                    model.Contract.IsMTIDomestic = true;
                }
                request.Contract.Supplier = Suppliers.Sabre_1.ToString();
                checkFlightAvailablityResponse = await _gDSMethods.CheckFlightsCombination(request);
                model.IsDifferentFlights = checkFlightAvailablityResponse.IsDifferentFlights;
                // The snapshot is serialised again so that it includes the IsDifferentFlights flag
                // from the check.
                modelJson = JsonConvert.SerializeObject(model);
                // A price change returns the new total without saving anything, so the client can
                // confirm and resubmit.
                if (checkFlightAvailablityResponse.IsPriceChanged)
                {
                    _logger.LogInformation("BookFlightAndPayment => Flight Price Changed.");
                    return new BookedFlightDetails { IsPriceChanged = true, NewPrice = checkFlightAvailablityResponse.Contract.TotalPrice };
                }
                if (checkFlightAvailablityResponse.SoldOut)
                {
                    _logger.LogInformation("BookFlightAndPayment => Flight Sold Out");
                    return new BookedFlightDetails { IsFlightInvalid = true };
                }

                // The verified availability result is kept on the model as JSON, so the saved
                // booking carries it.
                model.VerifiedFlightResponse = JsonConvert.SerializeObject(checkFlightAvailablityResponse);
            }

            // This copies the portal id that CreateBookingRequest produced back onto the model,
            // because the payment branches below test model.PortalID.
            model.PortalID = request.PortalID;

            var crmId = model.CRMId;
            var bookingResponse = new BookedFlightDetails();
            bookingResponse.GDSName = GDS.Galileo_1G.ToString();
            bookingResponse.Contract = request.Contract;

            bookingResponse.Passangers = request.PaymentDetail.Passangers;
            bookingResponse.Email = request.PaymentDetail?.BillingDetails?.ContactDetail?.Email;
            bookingResponse.ContactNumber = request.PaymentDetail?.BillingDetails?.ContactDetail?.ContactNo;
            bookingResponse.CellCountryCode = request.PaymentDetail?.BillingDetails?.CellCountryCode;
            bookingResponse.BookingDateTime = DateTimeConverters.ConvertToEST(DateTime.UtcNow, _env.IsDevelopment());
            bookingResponse.SaverService = model.SaverService;
            bookingResponse.WebCheckIn = model.WebCheckIn;
            bookingResponse.SelectedDepartBaggage = model.SelectedDepartBaggage;
            bookingResponse.SelectedReturnBaggage = model.SelectedReturnBaggage;
            bookingResponse.SitTogether = model.SitTogether;





            //For Payment Transaction
            string txnId = String.Empty;
            // The transaction id is the first 20 characters of the hash of a new GUID plus the
            // local time, so each call gets a fresh id. Substring throws if the hash string is
            // shorter than 20 characters.
            string randomstr = Guid.NewGuid().ToString();
            DateTime date = DateTime.Now;
            string hashString = Generatehash512(randomstr + date.ToString());
            txnId = hashString.Substring(0, 20);
            // The lookup takes the first credential whose EngineId equals the contract's engine
            // and whose vendor matches after trimming and upper-casing, so " sabre_1" matches
            // "SABRE_1". With no match, PCC keeps the value the client sent.
            var result = PortalSettings.Instance.ThiredPartyCredentials.FirstOrDefault(x => x.EngineId == (int)request.Contract.Engine && x.Vendor.Trim().ToUpper() == request.Contract.Supplier.Trim().ToUpper());
            if (result != null)
                model.PCC = result.OfficeId;
            model.CRMTransId = txnId;
            // Only TotalPrice is taken from the snapshot, so the surcharge below starts from the
            // price captured when modelJson was last serialised.
            var requestJson = JsonConvert.DeserializeObject<BookingRequest>(modelJson);
            model.Contract.TotalPrice = requestJson.Contract.TotalPrice;
            model.BookingSupplier = GDS.Galileo_1G.ToString();


            // IsBRBService is nullable, and only an explicit true adds the surcharge. For example,
            // with _brbPrice 5 and fare details totalling 3 passengers, a 15 USD tax line is added
            // and TotalPrice rises by 15.
            if (request.Contract.IsBRBService != null && request.Contract.IsBRBService == true)
            {
                var paxCount = bookingResponse.Contract.FareDetails.Sum(x => x.NOOFPax);

                if (model.Contract.OtherTaxes != null && model.Contract.OtherTaxes.Any())
                {
                    model.Contract.OtherTaxes.Add(new TermsRouterTax { Amount = _brbPrice * paxCount, Currency = "USD", Name = "BRB Service" });
                }
                else
                {
                    // Both a null list and an empty list are replaced with a new list holding just
                    // the BRB line.
                    model.Contract.OtherTaxes = new System.Collections.Generic.List<TermsRouterTax> { new TermsRouterTax { Amount = _brbPrice * paxCount, Currency = "USD", Name = "BRB Service" } };
                }

                model.Contract.TotalPrice += _brbPrice * paxCount;
            }

            // Selected seats, baggage and meals are summed separately. Each positive sum becomes
            // its own tax line, in INR for portal 50 and USD otherwise. Unlike the BRB surcharge,
            // these sums are not added to TotalPrice here.
            decimal seatAmount = 0;
            decimal bagAmount = 0;
            decimal mealAmount = 0;

            if (model.Seat != null && model.Seat.Count > 0)
            {
                seatAmount = model.Seat.Sum(x => x.Price);
            }
            if (model.SelectedBaggage != null && model.SelectedBaggage.Count > 0)
            {
                bagAmount = model.SelectedBaggage.Sum(x => x.Price);
            }
            if (model.Meal != null && model.Meal.Count > 0)
            {
                mealAmount = model.Meal.Sum(x => x.Price);
            }

            if (seatAmount > 0)
            {
                var seatTaxes = new TermsRouterTax { Amount = seatAmount, Currency = model.PortalID == 50 ? "INR" : "USD", Name = "Seat price" };
                if (model.Contract.OtherTaxes == null) { model.Contract.OtherTaxes = new List<TermsRouterTax>(); }
                model.Contract.OtherTaxes.Add(seatTaxes);
            }
            if (bagAmount > 0)
            {
                var bagTaxes = new TermsRouterTax { Amount = bagAmount, Currency = model.PortalID == 50 ? "INR" : "USD", Name = "Bag price" };
                if (model.Contract.OtherTaxes == null) { model.Contract.OtherTaxes = new List<TermsRouterTax>(); }
                model.Contract.OtherTaxes.Add(bagTaxes);
            }
            if (mealAmount > 0)
            {
                var mealTaxes = new TermsRouterTax { Amount = mealAmount, Currency = model.PortalID == 50 ? "INR" : "USD", Name = "Meal price" };
                if (model.Contract.OtherTaxes == null) { model.Contract.OtherTaxes = new List<TermsRouterTax>(); }
                model.Contract.OtherTaxes.Add(mealTaxes);
            }

            // The initial save returns the booking id. Every later payment record, note, service
            // record and encoded key uses this id.
            var bookingId = await _crmService.SaveInitialBooking(model, null, null);
            crmId = bookingId.ToString();
            model.CRMId = crmId;

            DateTime bookingDateTime = DateTimeConverters.ConvertToEST(DateTime.UtcNow, _env.IsDevelopment());

            if (request.Contract.IsBRBService != null && request.Contract.IsBRBService == true)
            {
                // The BRB service record can only be written once the booking id exists.
                _brbService.SaveService(null, bookingId);
            }



            // Both summaries are saved after model.CRMId is set, so they are written with the new
            // booking id on the model.
            _gDSMethods.SavePriceSummary(model);
            _gDSMethods.SaveMerchantSummary(model);


            request.CRMId = crmId;


            // Portal 50 always returns inside this block, either with a payment redirect or with
            // IsPaymentError.
            if (model.PortalID == 50)
            {
                var paymentData = string.Empty;
                // The cast truncates rather than rounds: 4599.75 becomes 4599, and the truncated
                // amount goes to the payment history and to the PhonePe call.
                var totalPrice = (long)model.Contract.TotalPrice;


                // The gateway checks are independent ifs. A GateWayType matching none of them
                // leaves paymentData empty, which leads to the payment-error return below.
                if (model.GateWayType.Equals(PaymentGateways.PhonePe.ToString()))
                {
                    _crmService.SavePaymentHistory(bookingId, totalPrice, model.GDSName, txnId, PaymentGateways.PhonePe.ToString());
                    var phone = model.PaymentDetail.BillingDetails.ContactDetail.ContactNo;
                    paymentData = await _phonePeService.PhonePeMethod(bookingId, phone, totalPrice, model.GDSName, txnId, model.PortalID, referer);
                }
                if (model.GateWayType.Equals(PaymentGateways.Razorpay.ToString()))
                {
                    _crmService.SavePaymentHistory(bookingId, totalPrice, model.GDSName, txnId, PaymentGateways.Razorpay.ToString());
                    paymentData = await MakePayment(model, txnId, model.PortalID, model.CRMId);
                }
                if (model.GateWayType.Equals(PaymentGateways.Pinelabs.ToString()))
                {
                    _crmService.SavePaymentHistory(bookingId, totalPrice, model.GDSName, txnId, PaymentGateways.Pinelabs.ToString());
                    // PaymentData must be non-null here. It is given the transaction, portal,
                    // booking and referer before the token is requested.
                    model.PaymentData.TransactionId = txnId;
                    model.PaymentData.PortalId = model.PortalID;
                    model.PaymentData.CRMId = crmId;
                    model.PaymentData.Referer = referer;
                    var data = await _pinLabService.GetPaymentToken(model.PaymentData);
                    // A redirect is used only when the response is a ProcessPaymentResponse with a
                    // non-empty redirect_url. Anything else leaves paymentData empty.
                    if (data is ProcessPaymentResponse paymentResponse && !string.IsNullOrEmpty(paymentResponse.redirect_url))
                    {
                        paymentData = DecryptStringAES.EncryptByAES(paymentResponse?.redirect_url);
                    }

                }

                // On failure the booking stays saved, gets an error note, and the client is told
                // IsPaymentError.
                if (string.IsNullOrEmpty(paymentData))
                {
                    await _crmService.AddBookingNote(new BookingNotes { Note = "Error in payment process.", BookingId = bookingId, CreatedOn = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment()) });
                    return new BookedFlightDetails { IsPaymentError = true };
                }
                await _crmService.AddBookingNote(new BookingNotes { Note = $"<strong>Payment request intiated with transactionID =>{txnId} and payment type is: {model.GateWayType}</strong>", BookingId = bookingId, CreatedOn = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment()) });

                // The client reads redirectUrl to continue the payment and CRMId to refer to the
                // saved booking.
                var paymentPostback = new
                {
                    redirectUrl = paymentData,
                    PaymentType = model.GateWayType,
                    CRMId = crmId
                };
                return new JsonResult(paymentPostback);
            }

            // For portal 100 the card sale was already made by the client and is only recorded
            // here. On success there is no return, and control falls through to the encoded-key
            // response at the end.
            if (model.PortalID == 100)
            {
                request.Sale = model.Sale;
                if (request.Sale == null || string.IsNullOrWhiteSpace(request.Sale.OrderNumber))
                {
                    await _crmService.AddBookingNote(new BookingNotes { Note = "Payment Detail Not found", BookingId = bookingId, CreatedOn = bookingDateTime });
                    bookingResponse.IsBookingError = true;
                    return bookingResponse;
                }
                request.OrderNumber = request.Sale.OrderNumber;

                await _connexPaySaleService.SavePaymentTransaction(request.Sale, request);
                // The status test is a case-insensitive substring match, so "Approved" and
                // "APPROVED_PARTIAL" both count as charged.
                if (request.Sale.Status.ToLower().Contains("approved"))
                {
                    _valsaRioService.UpdateChargedSuppliers(bookingId, PaymentGateways.ConnexPay.ToString());
                }
                // A note is written whether the sale succeeded or failed. Card must be non-null,
                // because its last four digits and type go into the note.
                var bookingNote = new BookingNotes
                {
                    BookingId = bookingId,
                    Note = $"<strong>Payment was {(request.Sale.Status.ToLower().Contains("approved") ? "SuccessFull" : "Failed")}: {request.Sale.Guid} <br /> Card Last 4 digit: {request.Sale.Card.Last4} <br /> Card Type: {request.Sale.Card.CardType}</strong>",
                    CreatedOn = bookingDateTime
                };
                await _crmService.AddBookingNote(bookingNote);
            }
            else if (model.PortalID == 91)
            {
                // Portal 91 records a card sale only when the ConnexPay gateway is chosen. Other
                // gateways on portal 91 fall through to the generic encoded-key response.
                if (model.GateWayType.Equals(PaymentGateways.ConnexPay.ToString()))
                {
                    request.Sale = model.Sale;
                    if (request.Sale == null || string.IsNullOrWhiteSpace(request.Sale.OrderNumber))
                    {
                        await _crmService.AddBookingNote(new BookingNotes { Note = "Payment Detail Not found", BookingId = bookingId, CreatedOn = bookingDateTime });
                        bookingResponse.IsBookingError = true;
                        return bookingResponse;
                    }
                    request.OrderNumber = request.Sale.OrderNumber;

                    await _connexPaySaleService.SavePaymentTransaction(request.Sale, request);
                    if (request.Sale.Status.ToLower().Contains("approved"))
                    {
                        _valsaRioService.UpdateChargedSuppliers(bookingId, PaymentGateways.ConnexPay.ToString());
                    }
                    var bookingNote = new BookingNotes
                    {
                        BookingId = bookingId,
                        Note = $"<strong>Payment was {(request.Sale.Status.ToLower().Contains("approved") ? "SuccessFull" : "Failed")}: {request.Sale.Guid} <br /> Card Last 4 digit: {request.Sale.Card.Last4} <br /> Card Type: {request.Sale.Card.CardType}</strong>",
                        CreatedOn = bookingDateTime
                    };
                    await _crmService.AddBookingNote(bookingNote);

                    var encodedData = string.Format("{0}_{1}_{2}_{3}", txnId.Trim(), model.PortalID, bookingId, PaymentGateways.ConnexPay.ToString());
                    var encdata = DecryptStringAES.EncryptByAES(encodedData);
                    _logger.LogInformation("Encoded key for connex pay payment : " + encdata);
                    var paymentStr = new
                    {
                        encId = encdata,
                        PaymentType = model.GateWayType,
                        CRMId = crmId,
                    };
                    return new JsonResult(paymentStr);
                }
            }

            if (bookingResponse.IsBookingError && model.PortalID == 50)
            {
                var note = new BookingNotes { BookingId = bookingId, Note = $"<strong>{bookingResponse.Error}</strong>", CreatedOn = bookingDateTime };
                await _crmService.AddBookingNote(note);
                return bookingResponse;
            }

            // crmId comes from the saved booking id, so it is normally set. Convert.ToInt64 would
            // throw on a non-numeric value.
            if (!string.IsNullOrEmpty(crmId))
            {
                bookingResponse.BookingId = Convert.ToInt64(crmId);
            }
            bookingResponse.ServiceFee = model.Contract.ServiceFee;

            _logger.LogInformation("Booking history saved & processing further");
            if (!string.IsNullOrEmpty(crmId))
            {
                // The key holds transaction id, portal and booking id, for example
                // "<txnId>_100_5012". It is encrypted so the client can pass it back without
                // seeing the parts.
                var encodedData = string.Format("{0}_{1}_{2}", txnId, request.PortalID, crmId);
                bookingResponse.EncodedData = DecryptStringAES.EncryptByAES(encodedData);
                bookingResponse.IsBookingError = false;
                return bookingResponse;
            }

            return bookingResponse;
        }

        /// <summary>
        /// Item1 of the GDS result is reported as sold-out and Item2 as price-changed.
        /// </summary>
        [HttpPost]
        [Route("CheckFlightAvailability")]
        public async Task<IActionResult> CheckFlightAvailability([FromBody] BookingRequest model)
        {
            var checkFlightAvailablityResponse = new { isFlightSold = false, isPriceChanged = false };
            try
            {
                if (model != null)
                {
                    var request = CreateBookingRequest(model.Contract, model.PaymentDetail, null, 0, model.PortalID, model.Discount);
                    // A null model, or a contract with three or more trips, skips the check and
                    // returns the defaults, which report the flight as available and unchanged.
                    if (model.Contract.Trips.Count < 3)
                    {
                        var response = await _gDSMethods.CheckFlightAvailability(request);
                        checkFlightAvailablityResponse = new { isFlightSold = response.Item1, isPriceChanged = response.Item2 };
                    }
                }
                return new JsonResult(checkFlightAvailablityResponse);
            }
            catch (Exception)
            {
                // Any exception is reported as sold out, so the client treats the flight as not
                // bookable rather than proceeding.
                checkFlightAvailablityResponse = new { isFlightSold = true, isPriceChanged = false };
                return new JsonResult(checkFlightAvailablityResponse);
            }
        }

        /// <summary>
        /// Seat maps and meal/baggage options are fetched only after a fresh combination check
        /// confirms the itinerary.
        /// </summary>
        [HttpPost("GetAmadeusSSR")]
        public async Task<IActionResult> GetAmadeusSSR([FromBody] DTContract contract)
        {
            var request = new BookingRequest();
            request.Contract = contract;
            // PortalId.Value is read outside the try block, so a null PortalId throws and is not
            // caught here.
            request.PortalID = contract.PortalId.Value;
            var priceResponse = new PriceResponseModel();
            var checkFlightAvailablityResponse = new BookedFlightDetails();
            try
            {
                checkFlightAvailablityResponse = await _gDSMethods.CheckFlightsCombination(request);
                // A sold-out or price-changed result returns Success false with no seat or baggage
                // data.
                if (!checkFlightAvailablityResponse.SoldOut && !checkFlightAvailablityResponse.IsPriceChanged)
                {
                    priceResponse.Seats = await _gDSMethods.SeatMapDataList(request);
                    // Baggages is filled from the combined meals-and-baggage call.
                    priceResponse.Baggages = await _gDSMethods.MealsAndBaggage(request);
                    priceResponse.Success = true;
                }
                else
                {
                    priceResponse.Success = false;
                }

            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The response is still returned with
                // whatever fields were set before the failure.
                _logger.LogInformation("Error => GetAmadeusSSR API and ERROR : " + ex.Message);
            }

            return Ok(priceResponse);
        }
    }
}
