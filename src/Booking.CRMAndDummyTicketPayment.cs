/*
 * Sends booking details to a CRM endpoint as one long query string and records payment-related
 * events for the Booking controller. SendDataToCRMNew and SendDataToCRM each build a URL from the
 * booking's first trip, passengers and fares. They send it as a form post or a plain GET, report
 * success by the HTTP status, and turn any exception into false. Two small endpoints forward JSON
 * to configured services, and a third records a payment failure as a booking note plus an error
 * mail. DummyTicketPayment verifies a flight, saves a pending dummy-ticket record with its
 * travellers, asks the chosen gateway for a redirect URL and returns a priced booking summary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CoreDbUtility.CRMAPIModel;
using EcommenceCore.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Stripe;
using ServiceUtility;
using ServiceUtility.AmadeusRef;
using ServiceUtility.DTO;
using ServiceUtility.Entities;
using ServiceUtility.Helpers;
using ServiceUtility.IServices;
using ServiceUtility.Services;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Serialization;
using Selletia.GDS;
using Booking = CoreDbUtility.CRMAPIModel.Booking;
using ServiceUtility.Services.PhonePe;
using Selletia.GDS.Payments.Enums;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        /// <summary>
        /// Posts the booking to the CRM and returns true only when the CRM answers with a success
        /// status, after optionally emailing the customer. Any exception is logged with the CRM id
        /// and PNR and yields false. This includes an empty trip or flight list and a malformed
        /// card expiry.
        /// </summary>
        private async Task<bool> SendDataToCRMNew(BookingRequest model, string pnr,bool sendEmailToCustomer = true)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    //Start CRM Code
                    string process = GetProcess(model.PortalID);
                    // GetProcess picks the process value from the portal id. Every later parameter
                    // is appended to this one builder, so the order of the appends is the order of
                    // the final query string.
                    StringBuilder urlParameters = new StringBuilder("https://www.travel-portal.example/crm/api.php?process=" + process);
                    // status is 0 when no PNR was issued (null or empty) and 8 otherwise; these
                    // are the only two values sent.
                    urlParameters.Append(string.Format("&status={0}", (string.IsNullOrEmpty(pnr)) ? 0 : 8));
                    urlParameters.Append("&crm_id=" + EncodeQueryValue(model.CRMId));
                    _logger.LogInformation($"Trip count for PNR :{pnr} is {model.Contract.Trips.Count}");
                    
                    int pcount = 0;
                    // Origin is the first flight of the first trip and destination is the last
                    // flight of that same trip, so a return itinerary still reports its outbound
                    // end points. For example, LHR→DXB→BOM gives from LHR, to BOM.
                    string fromLocation = model.Contract.Trips[0].ListOfFlight[0].FromCode;
                    string toLocation = model.Contract.Trips.First().ListOfFlight.Last().ToCode;
                    urlParameters.Append("&pnr[dated]=" + DateTime.Now.ToString("yyyy-MM-dd"));
                    urlParameters.Append("&pnr[from]=" + EncodeQueryValue(fromLocation));
                    urlParameters.Append("&pnr[to]=" + EncodeQueryValue(toLocation));
                    // In .NET date formats a '/' stands for the culture's date separator, so some
                    // cultures would print dashes; the Replace forces slashes either way.
                    urlParameters.Append("&pnr[depart]=" + model.Contract.Trips.First().ListOfFlight.First().departeddate.ToString("MM/dd/yyyy").Replace("-","/"));
                    // A second trip is taken as the return leg. With a single trip the parameter
                    // is still sent, but with an empty value.
                    urlParameters.Append("&pnr[return]=" + (model.Contract.Trips.Count() > 1 ? model.Contract.Trips[1].ListOfFlight.First().departeddate.ToString("MM/dd/yyyy").Replace("-","/") : ""));
                    urlParameters.Append("&pnr[pnr]=" + EncodeQueryValue(pnr));
                    urlParameters.Append("&pnr[supplier]=" + EncodeQueryValue(model.Contract.Supplier));
                    // The operating carrier is used only when the marketing carrier is null; an
                    // empty marketing carrier is still sent as is.
                    urlParameters.Append("&pnr[airline]=" + EncodeQueryValue((model.Contract.Trips[0].ListOfFlight[0].MarketingCarrier == null) ? model.Contract.Trips.First().ListOfFlight.First().OperatingCarrier : model.Contract.Trips.First().ListOfFlight.First().MarketingCarrier));
                    urlParameters.Append("&pnr[cabin]=" + EncodeQueryValue(GetCabinByCode(model.Contract.Trips.First().ListOfFlight.First().ClassOfService)));
                    _logger.LogInformation($"Preparing Passangers Detail ");
                    // pcount numbers the passengers from zero, so each one becomes its own
                    // booking[n][...] group in the query.
                    foreach (var item in model.PaymentDetail.Passangers)
                    {
                        // The fare is matched by passenger type, taking the first fare detail of
                        // that type.
                        var priceDetail = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == item.paxType);

                        // A DOB that does not parse leaves dateOfBirth at DateTime.MinValue, which
                        // then formats with day 01 and year 01 instead of stopping the post.
                        DateTime.TryParse(item.DOB, out DateTime dateOfBirth);
                        // The name joins first, optional middle and last names with single spaces.
                        // A blank or whitespace middle name is dropped, so First, "", Last gives
                        // "First Last".
                        urlParameters.Append($"&booking[{pcount}][pax_name]={EncodeQueryValue(item.FirstName + " " + ((!string.IsNullOrWhiteSpace(item.MiddleName)) ? item.MiddleName + " " : "") + item.LastName)}");
                        urlParameters.Append($"&booking[{pcount}][pax_type]=" + ((item.paxType == PaxType.Infant) ? "Infant" : item.paxType.ToString()));
                        urlParameters.Append($"&booking[{pcount}][dob]=" + dateOfBirth.ToString("ddMMMyy"));
                        // gross_amt splits that type's total fare evenly per passenger; a total of
                        // 300 for 3 adults gives 300 / 3 = 100 for each adult.
                        urlParameters.Append($"&booking[{pcount}][gross_amt]={priceDetail.TotalFareAmount / priceDetail.NOOFPax}");
                        urlParameters.Append($"&booking[{pcount}][pnr]=" + EncodeQueryValue(pnr));
                        pcount++;
                    }
                    // Portal 50 sends a receipt block tied to the payment id. Every other portal
                    // sends a card block and a comment instead.
                    if (model.PortalID == 50)
                    {
                        //URL parameters                
                        urlParameters.Append("&receipt[enq_id]=" + EncodeQueryValue(model.CRMId));
                        urlParameters.Append($"&receipt[amount]={model.Contract.TotalPrice}");
                        urlParameters.Append("&receipt[currency]=" + EncodeQueryValue(model.Contract.ChargedCurrency));
                        urlParameters.Append("&receipt[pmt_refer_no]=" + EncodeQueryValue(model.PaymentId));
                        urlParameters.Append("&receipt[rems]=Approved");
                        urlParameters.Append("&receipt[pmt_src]=1");
                        _logger.LogInformation("Receipt data submitted");

                    }
                    else
                    {
                        // Expiry arrives as MM/YY and is reordered with a four-digit year first,
                        // so 07/27 becomes 2027-07. An empty value sends an empty expiry, and a
                        // value without '/' throws on spltDate[1] and ends in the catch.
                        string expDate = model.PaymentDetail.CardDetails.EXPDate; //MM/YY
                        string cardDate = string.Empty;
                        if (!string.IsNullOrWhiteSpace(expDate))
                        {
                            var spltDate = expDate.Split('/');
                            cardDate = string.Format("{0}-{1}", "20" + spltDate[1], spltDate[0]);
                        }
                        urlParameters.Append($"&card[amount]={model.Contract.TotalPrice}");
                        urlParameters.Append("&card[card_no]=" + EncodeQueryValue(model.PaymentDetail.CardDetails.CardNo));
                        urlParameters.Append("&card[expiry]=" + EncodeQueryValue(cardDate));
                        urlParameters.Append("&card[cvv]=" + EncodeQueryValue(model.PaymentDetail.CardDetails.CVV));
                        urlParameters.Append("&card[add][cardholdername]=" + EncodeQueryValue(model.PaymentDetail.CardDetails.CardHolderName));
                        urlParameters.Append("&card[add][city]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.City));
                        urlParameters.Append("&card[add][state]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.State));
                        urlParameters.Append("&card[add][zip]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.Zip));
                        urlParameters.Append("&card[add][country]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.CountryCode));
                        urlParameters.Append("&card[add][street]=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.Street));
                        urlParameters.Append("&comment[comment]=" + EncodeQueryValue(model.Remarks));

                        _logger.LogInformation("Card detail submitted");

                    }

                    // The whole builder string, base URL and query together, goes to
                    // PostQueryAsForm with this client.
                    using (HttpResponseMessage res = await PostQueryAsForm(client, urlParameters.ToString()))
                    {
                        using (HttpContent content = res.Content)
                        {
                            // The body is read but not used; only the status code decides the
                            // result.
                            var responseCRM = await content.ReadAsStringAsync();

                            if (res.IsSuccessStatusCode)
                            {
                                // The customer email goes out only after the CRM accepted the
                                // data, and only when the caller did not pass false.
                                if (sendEmailToCustomer)
                                {
                                    _gDSEmailFunctions.SendEmailToCustomer(model, pnr, model.CRMId, model.PortalID);
                                }

                                return true;
                            }
                        }
                    }
                }
                // Reached when the CRM answered with a non-success status.
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"SendDataToCRMNew => Data which we are trying to send is for CRM id => {model?.CRMId}, PNR => {pnr}");
                _logger.LogError($"SendDataToCRMNew=> Error in sending data to CRM, Error: {ex.Message + ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Older CRM submission sent as a GET. It always sends the contact, passenger counts, route
        /// and status, and adds the PNR and per-passenger groups only when transactionId is
        /// positive. Unlike SendDataToCRMNew it sends no card or receipt data, its dates are
        /// day-first, and passenger names carry the first name only. Exceptions are logged and
        /// return false.
        /// </summary>
        private async Task<bool> SendDataToCRM(BookingRequest model, long transactionId, string pnr)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    //Start CRM Code
                    var referer = HttpContext.Request.Headers["referer"].ToString();
                    // The trailing slash is trimmed from the request's Referer header before
                    // HelperFunctions.GetDomain reads it.
                    referer = referer.TrimEnd('/');
                    var domain = HelperFunctions.GetDomain(referer);


                    string process = GetProcess(model.PortalID);
                    StringBuilder urlParameters = new StringBuilder("https://www.travel-portal.example/crm/api.php?process=" + process);




                    // The contact name is the first passenger's first name; email and mobile come
                    // from the billing contact.
                    urlParameters.Append("&name=" + EncodeQueryValue(model.PaymentDetail.Passangers.First().FirstName));
                    urlParameters.Append("&email=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.ContactDetail.Email));
                    urlParameters.Append("&mobile=" + EncodeQueryValue(model.PaymentDetail.BillingDetails.ContactDetail.ContactNo));
                    urlParameters.Append("&referer=" + EncodeQueryValue(domain.ToLower().Trim()));

                    // Each count comes from the first fare detail of that type. A type with no
                    // fare detail is left out of the query rather than sent as zero.
                    var adults = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Adult);
                    var childs = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Child);
                    var infants = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Infant);

                    if (adults != null)
                        urlParameters.Append($"&adults={adults.NOOFPax}");

                    if (childs != null)
                        urlParameters.Append($"&childs={childs.NOOFPax}");

                    if (infants != null)
                        urlParameters.Append($"&infants={infants.NOOFPax}");

                    // The route end points are chosen as in SendDataToCRMNew: origin from the
                    // first flight and destination from the last flight of the first trip.
                    string fromLocation = model.Contract.Trips[0].ListOfFlight[0].FromCode;
                    string toLocation = model.Contract.Trips.First().ListOfFlight.Last().ToCode;

                    // trip_type is 2 when there is more than one trip and 1 otherwise, so any
                    // multi-trip itinerary is reported the same way.
                    urlParameters.Append("&trip_type=" + (model.Contract.Trips.Count > 1 ? 2 : 1).ToString());
                    urlParameters.Append("&place_from=" + EncodeQueryValue(fromLocation));
                    urlParameters.Append("&place_to=" + EncodeQueryValue(toLocation));
                    // Dates here are day-first (dd/MM/yyyy), unlike the month-first form in
                    // SendDataToCRMNew. The Replace again forces slashes whatever the culture's
                    // separator.
                    urlParameters.Append("&travel_date=" + model.Contract.Trips.First().ListOfFlight.First().departeddate.ToString("dd/MM/yyyy").Replace("-", "/"));
                    urlParameters.Append("&return_date=" + (model.Contract.Trips.Count() > 1 ? model.Contract.Trips[1].ListOfFlight.First().departeddate.ToString("dd/MM/yyyy").Replace("-", "/") : ""));

                    urlParameters.Append("&currncy=" + EncodeQueryValue(model.Contract.ChargedCurrency));
                    urlParameters.Append("&visa_type=1");
                    urlParameters.Append("&source=27");


                    urlParameters.Append(string.Format("&status={0}", (string.IsNullOrEmpty(pnr)) ? 0 : 8));


                    // Only a positive transactionId adds the pnr and booking groups; zero or a
                    // negative value sends just the enquiry fields and the status.
                    if (transactionId > 0)
                    {
                        int pCount = 0;
                        urlParameters.Append("&pnr[dated]=" + DateTime.Now.ToString("yyyy-MM-dd"));
                        urlParameters.Append("&pnr[from]=" + EncodeQueryValue(fromLocation));
                        urlParameters.Append("&pnr[to]=" + EncodeQueryValue(toLocation));
                        urlParameters.Append("&pnr[depart]=" + model.Contract.Trips.First().ListOfFlight.First().departeddate.ToString("dd/MM/yyyy").Replace("-", "/"));
                        urlParameters.Append("&pnr[return]=" + (model.Contract.Trips.Count() > 1 ? model.Contract.Trips[1].ListOfFlight.First().departeddate.ToString("dd/MM/yyyy").Replace("-", "/") : ""));
                        urlParameters.Append("&pnr[pnr]=" + EncodeQueryValue(pnr));
                        urlParameters.Append("&pnr[supplier]=" + EncodeQueryValue(model.Contract.Supplier));
                        urlParameters.Append("&pnr[airline]=" + EncodeQueryValue((model.Contract.Trips[0].ListOfFlight[0].MarketingCarrier == null) ? model.Contract.Trips.First().ListOfFlight.First().OperatingCarrier : model.Contract.Trips.First().ListOfFlight.First().MarketingCarrier));
                        urlParameters.Append("&pnr[cabin]=" + EncodeQueryValue(GetCabinByCode(model.Contract.Trips.First().ListOfFlight.First().ClassOfService)));

                        foreach (var item in model.PaymentDetail.Passangers)
                        {
                            var priceDetail = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == item.paxType);
                            DateTime.TryParse(item.DOB, out DateTime dateOfBirth);
                            urlParameters.Append($"&booking[{pCount}][pax_name]={EncodeQueryValue(item.FirstName)}");
                            urlParameters.Append($"&booking[{pCount}][pax_type]=" + ((item.paxType == PaxType.Infant) ? "Infant" : item.paxType.ToString()));
                            urlParameters.Append($"&booking[{pCount}][dob]=" + dateOfBirth.ToString("ddMMMyy"));
                            urlParameters.Append($"&booking[{pCount}][pnr]=" + EncodeQueryValue(pnr));
                            // The per-passenger amount uses the same even split of the type's
                            // total fare as in SendDataToCRMNew.
                            urlParameters.Append($"&booking[{pCount}][gross_amt]=" + priceDetail.TotalFareAmount / priceDetail.NOOFPax);
                            pCount++;
                        }



                    }

                    // Unlike SendDataToCRMNew, this sends the query with a GET, so all the data
                    // travels in the URL.
                    using (HttpResponseMessage res = await client.GetAsync(urlParameters.ToString()))
                    {
                        using (HttpContent content = res.Content)
                        {
                            var responseCRM = await content.ReadAsStringAsync();

                            if (res.IsSuccessStatusCode)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in sending data to CRM, Error: {ex.Message + ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Records a payment failure against the booking found by its unique id. The note is added
        /// only when that booking exists, but the error mail is sent either way. The mail subject
        /// ends with the booking id, or with nothing when no booking matched. Always returns true.
        /// </summary>
        [HttpPost("TrackPaymentFailure")]
        public async Task<bool> TrackPaymentFailure(string id, string error)
        {
            var bookingData = await _crmService.GetBookingDetailByUniqueId(id);
            if (bookingData != null)
            {
                // The note time is the current UTC time passed through ConvertToIST, together with
                // the development-environment flag.
                await _crmService.AddBookingNote(new BookingNotes()
                {
                    Note = error,
                    BookingId = bookingData.Id,
                    CreatedOn = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment())
                });
            }

            _emailSender.SendErrorMail("<strong>" + error + "</strong>", "Payment Failed for Pay U -" + ((bookingData != null) ? bookingData.Id.ToString() : string.Empty));

            return true;
        }

        /// <summary>
        /// Forwards the password request as camel-case JSON to the account service and returns
        /// whatever its body deserializes to, regardless of the status code. A null input, or an
        /// exception logged at information level, returns the empty UserAPIResponse created at the
        /// start.
        /// </summary>
        [HttpPost]
        [Route("activate-account")]
        public async Task<UserAPIResponse> AddPassword(AddPasswordViewModel addPassword)
        {
            var result = new UserAPIResponse();
            try
            {
                if (addPassword != null)
                {
                    using (var client = new HttpClient())
                    {
                        var json = JsonConvert.SerializeObject(addPassword,
                        new JsonSerializerSettings()
                        {
                            ContractResolver = new CamelCasePropertyNamesContractResolver()
                        });

                        var data = new StringContent(json, Encoding.UTF8, "application/json");

                        // The path is appended directly to the AccountServiceBaseURL value, so
                        // that configured value must end with '/'.
                        HttpResponseMessage responseMessage = await client.PostAsync(_config.GetSection("AccountServiceBaseURL").Value + "api/Account/AddPassword", data);
                        string response = await responseMessage.Content.ReadAsStringAsync();
                        result = JsonConvert.DeserializeObject<UserAPIResponse>(response);

                        return result;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Booking => activate-account error is : " + ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Forwards enquiry data as camel-case JSON to the tracking endpoint and returns whether it
        /// answered with a success status. A null input or any exception gives false.
        /// </summary>
        [HttpPost("TrackMTIEvent")]
        public async Task<bool> TrackMTIEvent([FromBody] EnquiryData enquiryData)
        {
            try
            {
                if (enquiryData != null)
                {
                    using (var client = new HttpClient())
                    {
                        var json = JsonConvert.SerializeObject(enquiryData,
                        new JsonSerializerSettings()
                        {
                            ContractResolver = new CamelCasePropertyNamesContractResolver()
                        });

                        var data = new StringContent(json, Encoding.UTF8, "application/json");

                        // As with the account service, the path is appended straight to
                        // MTITrackingBaseURL, which must therefore end with '/'.
                        HttpResponseMessage response = await client.PostAsync(_config.GetSection("MTITrackingBaseURL").Value + "front-end/themes/tickets/ajax.php", data);
                        return response.IsSuccessStatusCode;
                    }

                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Starts a paid dummy-ticket booking in four steps: verify the flight, save a pending
        /// record and its travellers, get a gateway redirect URL, then return a priced summary.
        /// Each failure path returns an anonymous object with isSuccess false and a message.
        /// </summary>
        [HttpPost]
        [Route("DummyTicketPayment")]
        public async Task<dynamic> DummyTicketPayment([FromBody] BookingRequest model)
        {
            // The Referer header is read up front because it is later passed to the first gateway
            // call.
            var referer = HttpContext.Request.Headers["referer"].ToString();

            _logger.LogInformation("Referer Found Before => " + referer);

            /* 
            * create booking request object
            * for flight verification.
            */
            var request = CreateBookingRequest(model.Contract, model.PaymentDetail, null, 0, model.PortalID, 0);
            // The flag is set before verification, so VerifyFlight receives a request already
            // marked as a dummy ticket.
            request.IsDummyTicket = true;
            var fdetails = await _amadeusBrokerService.VerifyFlight(request);

            var sellObj = new AmadeusGetway(request, false);
            // A null verification result, a sold-out flag or a price change all stop here with the
            // same message, before anything is saved.
            if (fdetails == null || fdetails.SoldOut || fdetails.IsPriceChanged)
            {
                return new { message = "Flight has been sold, please try another flight.", isSuccess = false };
            }

            // These fields are set after verification. They reach the saved JSON and the summary,
            // but VerifyFlight never saw them.
            request.GDSName = GDS.Galileo_1G.ToString();
            request.PortalID = model.PortalID;
            request.DummyTravellers = model.DummyTravellers;
            _logger.LogInformation(
              $"DummyTicket: Flight Verification done & starting and response is: {fdetails}");

            var excludeList = new[] { "valvario", "prirono", "selnovio", "priteza", "dorvizo" };
            var firstTravellerEmail = model.DummyTravellers[0].Email;
            // The ticket is marked as a test when the first traveller's email contains any of the
            // listed substrings; this IndexOf match is case-sensitive.
            var isTestingTicket = (Array.FindIndex(excludeList, x => (firstTravellerEmail.IndexOf(x) != -1)) == -1) ? false : true;

            /* 
                * create dummy ticket object
                * to save request and get an
                * unique id. 
            */
            var dummyTicket = new DummyTicket()
            {
                BookingDate = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment()),
                BookingRequest = JsonConvert.SerializeObject(request),
                PaymentTransactionId = Generatehash512(RandomNumberGenerator.GetInt32(int.MaxValue).ToString() + DateTime.Now.ToString()).Substring(0, 20),
                Price = _dummyTicketPrice * request.Contract.FareDetails.Sum(x => x.NOOFPax),
                UniqueId = Guid.NewGuid().ToString(),
                Site = Enum.GetName(typeof(Portals), model.PortalID).ToUpper(),
                PaymentStatus = PaymentStatus.Pending.ToString(),
                Status = DummyTicketStatus.Unavailable.ToString(),
                IsTestingTicket = isTestingTicket,
                Email = firstTravellerEmail,
                GateWayType = model.GateWayType
            };
            // The record is saved as Pending and Unavailable, with BookingRequest already
            // serialized, so later changes to request do not alter the stored JSON.
            // PaymentTransactionId is the first 20 characters of Generatehash512 over a random
            // integer plus the current time. Price is _dummyTicketPrice times the passenger count
            // over all fare details, for example 10 × (2 adults + 1 child) = 30.
            await _dummyTicketService.Add(dummyTicket);

            /* 
                * adding travellers of dummy
                * ticket. 
            */
            var travellers = new List<DummyTraveller>();
            // The travellers are built after Add is awaited because each one takes dummyTicket.Id
            // as its TicketId.
            foreach (var item in model.DummyTravellers)
            {
                travellers.Add(new DummyTraveller()
                {
                    FirstName = item.FirstName,
                    LastName = item.LastName,
                    Contact = item.ContactNo,
                    Email = item.Email,
                    TicketId = dummyTicket.Id
                });
            }
            _dummyTicketService.AddTravellers(travellers);

            /* 
                * getting the payment redirect url
                * from the selected gateway.
            */
            var url = string.Empty;
            // The gateway amount is the price cast to long, which drops any fractional part, so
            // 30.75 becomes 30.
            var ammount = (long)dummyTicket.Price;
            // The gateway is chosen by an exact, case-sensitive match of GateWayType against the
            // enum names. A value that matches neither branch leaves url empty and ends in the
            // failure response below.
            if (model.GateWayType.Equals(Selletia.GDS.Payments.Enums.PaymentGateways.PhonePe.ToString()))
            {
                var mobileNo = model.DummyTravellers.First().ContactNo;
                // This gateway gets the first traveller's contact number, the truncated amount,
                // the ticket's UniqueId and the referer read at the start.
                url = await _phonePeService.PhonePeMethod(0, mobileNo, ammount, model.GDSName, dummyTicket.UniqueId,
                    model.PortalID, referer);
            }

            if (model.GateWayType.Equals(Selletia.GDS.Payments.Enums.PaymentGateways.HDFC.ToString()))
            {
                // The other gateway gets the uncast Price and the generated PaymentTransactionId
                // along with the UniqueId.
                url = MakeDummyTicketPayment(model, dummyTicket.UniqueId, dummyTicket.Price, dummyTicket.PaymentTransactionId);
            }

            /* 
                * check if exception has occured while 
                * creating payload object, or if no
                * gateway gave a url. 
            */
            if (string.IsNullOrEmpty(url))
            {
                // The dummy ticket and its travellers were already submitted by this point, so a
                // failure here leaves a Pending record behind.
                return new { message = "Payment could not be processed please try again.", isSuccess = false };
            }

            // The summary reuses request.Contract and takes its contact data from the first dummy
            // traveller.
            var bookingObj = new BookedFlightDetails();
            bookingObj.Contract = request.Contract;
            bookingObj.Email = request.DummyTravellers[0].Email;
            bookingObj.ContactNumber = request.DummyTravellers[0].ContactNo;
            bookingObj.BookingDateTime = dummyTicket.BookingDate;
            bookingObj.CellCountryCode = "+91";
            // PaymentDetail is replaced by a fresh passenger list rebuilt from the dummy
            // travellers; nothing from the earlier request.PaymentDetail is carried over.
            request.PaymentDetail = new PaymentViewModels();
            request.PaymentDetail.Passangers = new List<PassangerDetails>();

            // Every dummy traveller becomes an Adult with the same fixed birth date, whatever the
            // traveller's own data.
            foreach (var item in request.DummyTravellers)
            {
                PassangerDetails details = new PassangerDetails
                {
                    FirstName = item.FirstName,
                    LastName = item.LastName,
                    paxType = PaxType.Adult,
                    DayOfBirth = "05",
                    MonthOfBirth = Months.November,
                    YearOFBirth = "1988",
                };
                request.PaymentDetail.Passangers.Add(details);
            }

            bookingObj.Passangers = request.PaymentDetail.Passangers;
            // Prices are rewritten so the summary shows only the dummy-ticket price: the total is
            // set to Price and both service fees are zeroed.
            bookingObj.Contract.TotalPrice = dummyTicket.Price;
            bookingObj.Contract.ServiceFee = 0;
            bookingObj.ServiceFee = 0;
            // Each fare detail's total becomes the whole ticket price rather than a per-type
            // share, so a Price of 30 with adult and child fare details shows 30 on both. The next
            // two passes clear the taxes and zero the tax totals.
            bookingObj.Contract.FareDetails.ForEach(x =>
            {
                x.TotalFareAmount = dummyTicket.Price;
            });
            bookingObj.Contract.FareDetails.ForEach(x =>
            {
                x.Taxes = null;
            });
            bookingObj.Contract.FareDetails.ForEach(x =>
            {
                x.TotalTaxAmount = 0;
            });
            // BookingId carries the Id of the saved dummy-ticket record.
            bookingObj.BookingId = dummyTicket.Id;
            bookingObj.DummyTravellers = request.DummyTravellers;

            // requestGatewayName echoes the gateway string sent in the request, next to the
            // redirect URL and the summary.
            return new { isSuccess = true, redirectUrl = url, details = bookingObj, requestGatewayName = model.GateWayType };
        }
    }
}
