/*
 * Serves booking endpoints on the partial Booking controller. GetMultiSSR merges seat, meal and
 * baggage options and prices from the Amadeus path (_gDSMethods) and the Indigo path
 * (_indigoService) into one PriceResponseModel. MakePayment and GetTransactionId share an
 * AES-encrypted, underscore-joined token whose first segment is the transaction id. MakePayment
 * builds a pipe-separated hash input ending in Salt, hashes it with Generatehash512 and returns an
 * encrypted JSON payload. The remaining endpoints start a fixed-amount PhonePe payment, send a
 * pending-booking email, or read booking details through _superFaresService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CoreDbUtility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ServiceUtility;
using ServiceUtility.DTO;
using ServiceUtility.Helpers;
using ServiceUtility.IServices.Superpnr;
using ServiceUtility.Models;
using ServiceUtility.Services;
using ServiceUtility.Services.PhonePe;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using ServiceUtility.DTO.Indigo;
using ServiceUtility.IServices.IndigoServices;
using Microsoft.AspNetCore.Http;
using Selletia.GDS.Payments;
using Selletia.GDS.Payments.Enums;
using System.Security.Cryptography;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        /// <summary>
        /// Check Meals Baggages And Seat Map
        /// </summary>
        [HttpPost("GetMultiSSR")]
        public async Task<IActionResult> GetMultiSSR([FromBody] MultiSSRRequest multiSSR)
        {
            // PortalID is copied here, before either provider branch, so the Amadeus calls receive
            // it along with the contract set later.
            BookingRequest request = new BookingRequest();
            request.PortalID = multiSSR.GdsRequest.PortalId.Value;
            PriceResponseModel priceResponse=new PriceResponseModel();
            BookedFlightDetails bookedFlightDetails = new BookedFlightDetails();
            // The first trip's provider decides only the call order. The Amadeus-first branch runs
            // the GDS check before Indigo and also requires IndigoRequest.GdsName to be Indigo;
            // the other branch runs Indigo first. A failure in either provider returns
            // Success=false with no options.
            try
            {
                // if fo provider is amadeus

                if (multiSSR.GdsRequest.Trips.First().GdsName == GDS.Amadeus.ToString())
                {
                    #region Amedeus Call
                    if (multiSSR.GdsRequest != null)
                    {
                        // Trips is narrowed to Amadeus trips, so the combination check and the
                        // seat and baggage lookups see no Indigo legs of a mixed itinerary.
                        request.Contract = multiSSR.GdsRequest;
                        // provider name
                        request.Contract.Trips = request.Contract.Trips
                            .Where(x => x.GdsName == GDS.Amadeus.ToString()).ToList();

                        //first check price combination
                        bookedFlightDetails = await _gDSMethods.CheckFlightsCombination(request);
                        // A sold-out itinerary or a changed price aborts the whole call. Nothing
                        // gathered so far is returned, only Success=false.
                        if (!bookedFlightDetails.SoldOut && !bookedFlightDetails.IsPriceChanged)
                        {
                            priceResponse.Seats.AddRange(await _gDSMethods.SeatMapDataList(request));
                            // All MealsAndBaggage results go into Baggages; the Amadeus path adds
                            // nothing to Meals.
                            priceResponse.Baggages.AddRange(await _gDSMethods.MealsAndBaggage(request));
                            priceResponse.Success = true;
                            _logger.LogInformation($"GetMultiSSR amadeus seat count :{priceResponse.Seats.Count} and baggage count :{priceResponse.Baggages.Count}");
                        }
                        else
                        {
                            return Ok(new PriceResponseModel
                            {
                                Success = false
                            });
                        }
                    }

                    // Indigo runs after Amadeus here, so its Success overwrites the true set
                    // above. If Indigo returns null, the Amadeus result stands.
                    if (multiSSR.IndigoRequest != null)
                    {
                        if (multiSSR.IndigoRequest.GdsName.Equals(GDS.Indigo.ToString()))
                        {
                            var indigoResponse = await _indigoService.PriceAndSellItinerary(multiSSR.IndigoRequest);
                            if (indigoResponse != null)
                            {
                                _logger.LogInformation($"GetMultiSSR indigo seat count :{indigoResponse.Seats.Count} and baggage count :{indigoResponse.Baggages.Count}");
                                priceResponse.Seats.AddRange(indigoResponse.Seats);
                                priceResponse.Meals.AddRange(indigoResponse.Meals);
                                priceResponse.Baggages.AddRange(indigoResponse.Baggages);
                                priceResponse.InfantPrice = indigoResponse.InfantPrice;
                                // Adds the GDS infant fare to Indigo's infant price, using only
                                // the first infant FareDetails entry. For example, an Indigo price
                                // of 1500 plus a GDS infant TotalFareAmount of 2000 gives 3500.
                                // Without an infant entry, the Indigo value is kept.
                                if (multiSSR.GdsRequest.FareDetails.Any(x => x.PaxType == PaxType.Infant))
                                {
                                    priceResponse.InfantPrice = indigoResponse.InfantPrice +
                                        multiSSR.GdsRequest.FareDetails.Where(x => x.PaxType == PaxType.Infant).First().TotalFareAmount;
                                }
                                priceResponse.Rules = indigoResponse.Rules;
                                // TotalPrice and Rules come only from Indigo; the Amadeus path
                                // sets neither.
                                priceResponse.TotalPrice = indigoResponse.TotalPrice;
                                priceResponse.Success = indigoResponse.Success;
                                if (!indigoResponse.Success)
                                {
                                    return Ok(new PriceResponseModel
                                    {
                                        Success = false
                                    });
                                }
                            }
                        }
                    }

                    #endregion
                    
                }
                else
                {
                    #region Indigo Call
                    // Indigo goes first in this branch, so its Success is later replaced by true
                    // when the Amadeus check below passes.
                    if (multiSSR.IndigoRequest != null)
                    {
                        var indigoResponse = await _indigoService.PriceAndSellItinerary(multiSSR.IndigoRequest);
                        if (indigoResponse != null)
                        {
                            _logger.LogInformation($"GetMultiSSR indigo seat count :{indigoResponse.Seats.Count} and baggage count :{indigoResponse.Baggages.Count}");
                            priceResponse.Seats.AddRange(indigoResponse.Seats);
                            priceResponse.Meals.AddRange(indigoResponse.Meals);
                            priceResponse.Baggages.AddRange(indigoResponse.Baggages);
                            priceResponse.InfantPrice = indigoResponse.InfantPrice;
                            if (multiSSR.GdsRequest.FareDetails.Any(x => x.PaxType == PaxType.Infant))
                            {
                                priceResponse.InfantPrice = indigoResponse.InfantPrice +
                                    multiSSR.GdsRequest.FareDetails.Where(x => x.PaxType == PaxType.Infant).First().TotalFareAmount;
                            }
                            priceResponse.Rules = indigoResponse.Rules;
                            priceResponse.TotalPrice = indigoResponse.TotalPrice; 
                            priceResponse.Success = indigoResponse.Success;
                            if (!indigoResponse.Success)
                            {
                                return Ok(new PriceResponseModel
                                {
                                    Success = false
                                });
                            }
                        }
                    }

                    if (multiSSR.GdsRequest != null)
                    {
                        
                        // This uses the same Amadeus-only trip filter and the same
                        // abort-on-sold-out-or-price-change rule as the Amadeus-first branch.
                        request.Contract = multiSSR.GdsRequest;
                        // provider name
                        request.Contract.Trips = request.Contract.Trips
                            .Where(x => x.GdsName == GDS.Amadeus.ToString()).ToList();

                        //first check price combination
                        bookedFlightDetails = await _gDSMethods.CheckFlightsCombination(request);
                        if (!bookedFlightDetails.SoldOut && !bookedFlightDetails.IsPriceChanged)
                        {
                            priceResponse.Seats.AddRange(await _gDSMethods.SeatMapDataList(request));
                            priceResponse.Baggages.AddRange(await _gDSMethods.MealsAndBaggage(request));
                            priceResponse.Success = true;
                            _logger.LogInformation($"GetMultiSSR amadeus seat count :{priceResponse.Seats.Count} and baggage count :{priceResponse.Baggages.Count}");
                        }
                        else
                        {
                            return Ok(new PriceResponseModel
                            {
                                Success = false
                            });
                        }
                    }

                    #endregion
                   

                }
            }
            catch (Exception e)
            {
                // Any exception from either provider is logged with its message at information
                // level. The client then gets a plain Success=false response, never a partial
                // result.
                _logger.LogInformation("Error => GetMultiSSR API and ERROR : " + e.Message);
                return Ok(new PriceResponseModel
                {
                    Success = false
                });
            }
            // This is reached only when no step failed. It holds the combined lists from whichever
            // providers ran.
            return Ok(priceResponse);
        }

        /// <summary>
        /// Fetch Transaction ID
        /// </summary>
        [HttpGet]
        [Route("GetTransactionId")]
        public async Task<string> GetTransactionId(string id)
        {
            string txnId = string.Empty;
            // Spaces are turned back into '+' first, because query-string decoding turns '+' in
            // the encrypted text into spaces.
            try
            {
                // Replace space  with + if found
                id = id.Replace(" ", "+");
                // Decrypts the token and keeps the text before the first underscore. For a token
                // built by MakePayment as "T100_3_C42_PayU", this yields "T100".
                string[] strings = DecryptStringAES.DecryptByAES(id).Split('_');
                txnId = strings[0];
            }
            catch (Exception e)
            {
                // Any failure, such as a malformed token or a decryption error, yields an empty
                // string rather than an error status.
                return string.Empty;
            }

            return txnId;
        }

        [HttpPost]
        [Route("PhonePePaymentRequest")]
        public async Task<IActionResult> PhonePePaymentRequest()
        {
            try
            {
                _logger.LogInformation("Payment of 1000 started");
                string redirectUrl = string.Empty;
                string userId = string.Empty;
                // The user id is the first 20 characters of a hash of a random integer plus the
                // current time, so each call normally gets a new id.
                Random random = new Random();
                string randomNumber = random.Next().ToString();
                string hashString = Generatehash512(randomNumber + DateTime.Now.ToString());
                userId = hashString.Substring(0, 20);
                int amount = 1000;
                string mobileNumber = "9000000000";
                redirectUrl = await _phonePeService.PhonePeMethod(123212, mobileNumber, amount, "Amadeus", userId, 50, null);
                // The service returns the redirect URL encrypted. It is decrypted here and sent
                // back as JSON in the form { data: url }.
                redirectUrl = DecryptStringAES.DecryptByAES(redirectUrl);
                var res = new { data = redirectUrl };
                return new JsonResult(res);
            }
            catch (Exception ex)
            {
                // Any failure is logged without exception detail and reported as HTTP 500.
                _logger.LogInformation("Error in Payment of 1000");
                return StatusCode(500, "Error in Payment of 1000");
            }
        }

        /// <summary>
        /// Builds the encrypted payment payload for a booking: the hash, the merchant and customer
        /// fields, and encrypted success and failure callback URLs. It returns null only if the
        /// computed hash is empty.
        /// </summary>
        private async Task<string> MakePayment(BookingRequest model, string txnId, int portalId, string crmId)
        {
            // Callback URLs are built on the Referer header, so the success and failure endpoints
            // are resolved from the calling page's address.
            string url = HttpContext.Request.Headers["referer"].ToString();
            string redirectUrl = GetPortalURLById(portalId);

            string hash_string = string.Empty;

            // Order matters here. The hash input is these fields' values joined by '|' in exactly
            // this sequence, followed by Salt.
            List<string> hashVarsSeq = new List<string>()
            {
                "key",
                "txnid",
                "amount",
                "productinfo",
                "firstname",
                "email",
                "udf1",
                "udf2",
                "udf3",
                "udf4",
                "udf5",
                "udf6",
                "udf7",
                "udf8",
                "udf9",
                "udf10"
            };

            foreach (string hash_var in hashVarsSeq)
            {
                if (hash_var == "key")
                {
                    hash_string += MerchantKey;
                    hash_string += '|';
                }
                else if (hash_var == "txnid")
                {
                    hash_string += txnId;
                    hash_string += '|';
                }
                else if (hash_var == "amount")
                {
                    // The amount is hashed in "g29" format, while payload.amount below carries the
                    // unformatted TotalPrice.
                    hash_string += model.Contract.TotalPrice.ToString("g29");
                    hash_string += '|';
                }
                else if (hash_var == "firstname")
                {
                    hash_string += model.PaymentDetail.Passangers.First().FirstName;
                    hash_string += '|';
                }
                else if (hash_var == "email")
                {
                    hash_string += model.PaymentDetail.BillingDetails.ContactDetail.Email;
                    hash_string += '|';
                }
                else if (hash_var == "phone")
                {
                    hash_string += model.PaymentDetail.BillingDetails.ContactDetail.ContactNo;
                    hash_string += '|';
                }
                else if (hash_var == "productinfo")
                {
                    hash_string += "Online Ticket Booking";
                    hash_string += '|';
                }
                else
                {
                    // Every other field, udf1 to udf10 included, contributes an empty value. The
                    // input therefore reads key|txnid|amount|Online Ticket
                    // Booking|firstname|email|||||||||||Salt.
                    hash_string = hash_string ?? "";
                    hash_string += '|';
                }
            }

            // Generating plain text which will be passed to the generatehash function
            hash_string += Salt;

            string hash = Generatehash512(hash_string).ToLower();

            if (!string.IsNullOrEmpty(hash))
            {
                // The success token joins txnId, PortalID, crmId and the gateway name with
                // underscores. GetTransactionId later reads its first segment, so a txnId
                // containing '_' would be cut short there.
                string bookingSuccess = $"{txnId.Trim()}_{model.PortalID}_{crmId.Trim()}_{PaymentGateways.PayU}";
                string successUrl = DecryptStringAES.EncryptByAES(bookingSuccess);
                dynamic payload = new ExpandoObject();
                payload.hash = hash;
                payload.txnid = txnId;
                payload.key = MerchantKey;
                payload.amount = model.Contract.TotalPrice;
                payload.firstname = model.PaymentDetail.Passangers.First().FirstName;
                payload.email = model.PaymentDetail.BillingDetails.ContactDetail.Email;
                payload.phone = model.PaymentDetail.BillingDetails.ContactDetail.ContactNo;
                payload.productinfo = "Online Ticket Booking";
                // Both callback URLs are encrypted individually, and the whole payload is
                // encrypted again below. The success token therefore ends up encrypted three times
                // over.
                payload.optionalparam1 = DecryptStringAES.EncryptByAES(url + "api/payment-success?id=" + successUrl);
                payload.optionalparam2 = DecryptStringAES.EncryptByAES(url + "api/payment-failed?txnId=" + txnId);
                return DecryptStringAES.EncryptByAES(JsonConvert.SerializeObject(payload));
            }

            return null;

        }

        /// <summary>
        /// Starts the customer email on a background task and returns true at once without awaiting
        /// it. The caller's result does not depend on whether the email is sent, and exceptions
        /// from the send are not observed here.
        /// </summary>
        private async Task<object> SendPendingBooking(BookingRequest request)
        {
            Task.Run(() =>
            {
                _gDSEmailFunctions.SendEmailToCustomer(request, "DUMMY", request.CRMId, request.PortalID);

            });

            return true;
        }

        [HttpPost]
        [Route("send-pending-email/{id}")]
        public async Task<object> SendPendingBookingEmail(string id)
        {
            BookingRequest request = await _superFaresService.GetBookingRequest(id);
            request.Remarks = "Payment was not successfull";
            await SendPendingBooking(request);
            // Ok(true) is returned as soon as the background email is started, not when it
            // finishes.
            return Ok(true);
        }

        [HttpGet]
        [Route("fetch-booking-detail/{id}/{isPaymentSubmit?}")]
        public async Task<object> FetchBookingResponse(string id, bool isPaymentSubmit = false)
        {
            // With isPaymentSubmit set, the booking is first checked for whether payment may be
            // submitted. When it may not, the check result itself is returned instead of the
            // booking, so callers receive a different shape.
            if (isPaymentSubmit)
            {
                var can = await _superFaresService.CheckPaymentCanBeSubmitted(id);
                if (!can.CanProceed)
                {
                    return can;
                }
            }

            // Without the flag, or when the check passes, the stored booking response is returned
            // as fetched.
            var book = await _superFaresService.FetchBookingResponse(id);
            return book;
        }

    }
}
