/*
 * Builds and sends the domestic round-trip booking email, prepares the encrypted payment request
 * for a combined outbound-and-return booking, and wraps the TBO broker calls that book a flight
 * and generate its ticket. The email method fills placeholders in an HTML template from the
 * outbound and return BookingRequest models. It pairs each passenger with a ticket number by list
 * position, renders an attachment from the filled body, mails the customer and an operations list,
 * and saves a booking report. The payment method joins gateway fields with pipes, appends a salt,
 * hashes the result, and returns the hash and fields as an AES-encrypted JSON string. The date and
 * time helpers format flight times for the template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ServiceUtility;
using ServiceUtility.Helpers;
using ServiceUtility.TBO;
using ServiceUtility.DTO;
using DTO = ServiceUtility.DTO;
using System.Text;
using System.IO;
using Microsoft.Extensions.Configuration;
using ServiceUtility.Services;
using PuppeteerSharp;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

using Zop.GDS.TBO.Entities.Booking;



namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        /// <summary>
        /// Returns true only when template reading, filling, attachment rendering, both sends and
        /// the report save all finish without throwing. Any exception is logged with the PNR and
        /// transaction id and gives false, so the caller cannot tell which step failed. passangers
        /// and returnPassangers are read by position in model.PaymentDetail.Passangers, so each
        /// needs at least as many entries as that list, in the same order.
        /// </summary>
        private bool sendEmailDomestic(BookingRequest model, BookingRequest returnModel, string PNR, string returnPNR, long transactionId, List<Zop.GDS.TBO.Entities.Booking.Passanger> passangers, List<Zop.GDS.TBO.Entities.Booking.Passanger> returnPassangers)
        {
            try
            {
                // The flag is set to true here, so the return-leg block always runs and
                // returnModel must carry at least one trip with one flight.
                bool isRoundTripJourneyEndRouting = true; 
                var emailTemplatePath = System.IO.Path.Combine(_env.ContentRootPath, "wwwroot/EmailTemplates/TicketBookingTemplateRoundTripDomestic.html");
                var body = System.IO.File.ReadAllText(emailTemplatePath);
                // The first segment supplies origin, departure and carrier details; First() throws
                // on an empty flight list, which the catch turns into false.
                var flightInfo = model.Contract.Trips[0].ListOfFlight.First();
                // With an empty template the replacements are skipped, but the unfilled body is
                // still rendered and mailed below.
                if (!string.IsNullOrEmpty(body))
                {
                    // The last segment gives the final destination and arrival for connecting
                    // itineraries; with one segment, first and last are the same flight.
                    var toFlightInfo = model.Contract.Trips[0].ListOfFlight.Last();
                    if (isRoundTripJourneyEndRouting)
                    {
                        // The return leg is read the same way: its first segment gives departure
                        // details and its last segment gives arrival details.
                        var returnFlight = returnModel.Contract.Trips[0].ListOfFlight.First();
                        var returnToFlightInfo = returnModel.Contract.Trips[0].ListOfFlight.Last();
                        body = body.Replace("{returnfromcity}", returnFlight.AirportFromCity);
                        body = body.Replace("{returnfromcode}", returnFlight.FromCode);
                        body = body.Replace("{returnfromairportname}", returnFlight.FromAirportName);
                        body = body.Replace("{returndepartdate}", GetFormattedDateTime(returnFlight.DepartureDate, returnFlight.DepartureTime));
                        body = body.Replace("{returntotaltriptime}", GetFormattedTime(returnModel.Contract.Trips[0].TotalTripTime));
                        body = body.Replace("{returntocity}", returnToFlightInfo.AirportToCity);
                        body = body.Replace("{returntocode}", returnToFlightInfo.ToCode);
                        body = body.Replace("{returntoairportname}", returnToFlightInfo.ToAirportName);
                        body = body.Replace("{returnarrivaldate}", GetFormattedDateTime(returnToFlightInfo.ArrivalDate, returnToFlightInfo.ArrivalTime));
                        // The carrier code is trimmed for display, and a null or blank value
                        // becomes an empty string.
                        body = body.Replace("{returnmarketingCarrier}", !string.IsNullOrWhiteSpace(returnFlight.MarketingCarrier) ? returnFlight.MarketingCarrier.Trim() : "");
                        body = body.Replace("{returnairlineName}", returnFlight.AirlineName);
                        body = body.Replace("{returnairlineCode}", returnFlight.MarketingCarrier);
                        body = body.Replace("{returnflightNumber}", returnFlight.FlightNumber);
                        body = body.Replace("{returnclassOfService}", returnFlight.ClassOfService);
                    }
                    // FirstOrDefault takes the first fare row for each passenger type; a missing
                    // type leaves null, and its count renders as "0".
                    var adultInfo = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Adult);
                    var childInfo = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Child);
                    var infantInfo = model.Contract.FareDetails.FirstOrDefault(x => x.PaxType == PaxType.Infant);
                    
                    // String.Replace swaps every occurrence of the placeholder, and a null PNR
                    // removes it instead of throwing.
                    body = body.Replace("{pnr}", PNR); 
                    body = body.Replace("{transactionid}", transactionId.ToString());
                    // Passenger names are HTML-encoded before insertion, while the flight fields
                    // are inserted as they are.
                    body = body.Replace("{passangername}", System.Net.WebUtility.HtmlEncode(model.PaymentDetail.Passangers.First().FirstName + " " + model.PaymentDetail.Passangers.First().LastName));
                    body = body.Replace("{fromcity}", flightInfo.AirportFromCity);
                    body = body.Replace("{fromcode}", flightInfo.FromCode);
                    body = body.Replace("{fromairportname}", flightInfo.FromAirportName);
                    body = body.Replace("{departdate}", GetFormattedDateTime(flightInfo.DepartureDate, flightInfo.DepartureTime));
                    body = body.Replace("{totaltriptime}", GetFormattedTime(model.Contract.TotalTravelTime));
                    body = body.Replace("{tocity}", toFlightInfo.AirportToCity);
                    body = body.Replace("{tocode}", toFlightInfo.ToCode);
                    body = body.Replace("{toairportname}", toFlightInfo.ToAirportName);
                    body = body.Replace("{arrivaldate}", GetFormattedDateTime(toFlightInfo.ArrivalDate, toFlightInfo.ArrivalTime));
                    body = body.Replace("{currency}", model.Contract.ChargedCurrency);
                    // TotalPrice.ToString() uses the current culture's number format.
                    body = body.Replace("{totalprice}", model.Contract.TotalPrice.ToString());
                    body = body.Replace("{adultscount}", adultInfo != null ? adultInfo.NOOFPax.ToString() : "0");
                    body = body.Replace("{childscount}", childInfo != null ? childInfo.NOOFPax.ToString() : "0");
                    body = body.Replace("{infantscount}", infantInfo != null ? infantInfo.NOOFPax.ToString() : "0");
                    var passengersBuilder = new StringBuilder();
                    var returnPassengersBuilder = new StringBuilder();
                    // This one-based counter is shown in each row and, minus one, picks the
                    // matching ticket from the parallel ticket lists.
                    var passangerIndex = 1;
                    foreach (var passanger in model.PaymentDetail.Passangers)
                    {
                        var passangerName = System.Net.WebUtility.HtmlEncode(passanger.FirstName + " " + passanger.LastName);
                        // Each outbound row shows number, name and type, then the outbound PNR and
                        // ticket number; Infant is written literally and other types use the enum
                        // name.
                        passengersBuilder.Append("<tr style='font-size: 13px;color: #08537c;border-radius: 4px;height: 25px;'><td style='padding-left: 10px;'>" + $"{passangerIndex}. {passangerName}, <span style ='color: #a3a0a0;'>" + (passanger.paxType == PaxType.Infant ? "Infant" : passanger.paxType.ToString()) + "</span></td>");
                        passengersBuilder.Append("<td style='font-weight: 600;'>" + PNR + "</td>");
                        passengersBuilder.Append("<td style='text-align: right;padding-right:5px;'>" + passangers[passangerIndex - 1].Ticket.TicketNumber + "</td></tr>");
                        // Return rows reuse the outbound passenger names and types and pair them
                        // with the return PNR and the return ticket at the same position.
                        returnPassengersBuilder.Append("<tr style='font-size: 13px;color: #08537c;border-radius: 4px;height: 25px;'><td style='padding-left: 10px;'>" + $"{passangerIndex}. {passangerName}, <span style ='color: #a3a0a0;'>" + (passanger.paxType == PaxType.Infant ? "Infant" : passanger.paxType.ToString()) + "</span></td>");
                        returnPassengersBuilder.Append("<td style='font-weight: 600;'>" + returnPNR + "</td>");
                        returnPassengersBuilder.Append("<td style='text-align: right;padding-right:5px;'>" + returnPassangers[passangerIndex - 1].Ticket.TicketNumber + "</td></tr>");
                        passangerIndex++;
                    }
                    body = body.Replace("{passangers}", passengersBuilder.ToString());
                    body = body.Replace("{returnpassangers}", returnPassengersBuilder.ToString());
                    body = body.Replace("{marketingCarrier}", !string.IsNullOrEmpty(flightInfo.MarketingCarrier) ? flightInfo.MarketingCarrier.Trim() : "");
                    body = body.Replace("{airlineName}", flightInfo.AirlineName);                 
                    body = body.Replace("{classOfService}", flightInfo.ClassOfService);
                    body = body.Replace("{airlineCode}", flightInfo.MarketingCarrier);
                    body = body.Replace("{flightNumber}", flightInfo.FlightNumber);
                    // "Terminal" is joined without a space, so terminal "1" renders as
                    // "Terminal1"; an empty terminal clears the placeholder.
                    body = body.Replace("{originTerminal}", !string.IsNullOrEmpty(flightInfo.OriginTerminal) ? ("Terminal" + flightInfo.OriginTerminal) : string.Empty);
                    body = body.Replace("{destinationTerminal}", !string.IsNullOrEmpty(flightInfo.DestinationTerminal) ? ("Terminal" +flightInfo.DestinationTerminal) : string.Empty);
                    body = body.Replace("{logoURL}", GetPortalLogoURL());
                }
                
                // The attachment task is awaited synchronously; a failure surfaces as an
                // AggregateException and is handled by the catch below.
                var attachment = GetAttachment(body).Result;
                // The customer mail goes first. If it throws, the report save and the operations
                // mail are both skipped.
                _emailSender.SendBookingMail(model.PaymentDetail.BillingDetails.ContactDetail.Email, body, attachment, null, 50, "Live Booking PNR " +PNR, null);
                _logger.LogInformation("Email sent successfully!! Email address : " + model.PaymentDetail.BillingDetails.ContactDetail.Email);
                _superFaresService.SaveBookingReport(Convert.ToInt64(transactionId), attachment); 
                var sb = new StringBuilder();
                // The operations recipients are passed to SendBookingMail as one comma-separated
                // string.
                sb.Append("leads@ticketagency.example,ops.one@ticketagency.example,ops.two@ticketagency.example");
                _logger.LogInformation("Sending Emails to operation team");
              _emailSender.SendBookingMail(sb.ToString(), body, attachment, null, 50, "Live Booking PNR " + PNR, null);
                _logger.LogInformation(string.Format("Email sent to the {0}",sb));
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(string.Format("Error in sending email for PNR: {0} and bookingId: {1}, Error: {2}", PNR, transactionId, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Converts a minute count to padded hours and minutes. For example, "135" gives 2 h 15 min
        /// and renders as "02hrs:15min". TotalHours is truncated and not wrapped at a day, so
        /// "1500" gives "25hrs:00min". Non-numeric text throws a FormatException.
        /// </summary>
        private string GetFormattedTime(string minutes)
        {
            TimeSpan _timespaninfo = TimeSpan.FromMinutes(Convert.ToDouble(minutes));
            int Hours = (int)_timespaninfo.TotalHours;
            int Mins = _timespaninfo.Minutes;
            return String.Format("{0}hrs:{1}min", Hours > 9 ? Hours.ToString() : ("0" + Hours.ToString()), Mins > 9 ? Mins.ToString() : ("0" + Mins.ToString()));
        }

        /// <summary>
        /// Only the date part of the parsed date is kept, and the parse follows the current
        /// culture. timeStr must hold HHmm digits once colons are removed: "18:30" becomes "1830",
        /// which gives 18 and 30 and renders as "MMM dd, 06:30 PM". Strings shorter than four
        /// characters throw. The month name and AM/PM follow the current culture.
        /// </summary>
        private string GetFormattedDateTime(string date, string timeStr)
        {
            var parsedDate = DateTime.Parse(date);
            if (timeStr.Contains(":"))
            {
                timeStr = timeStr.Replace(":", "");
            }
            var dateTime = new DateTime(parsedDate.Year, parsedDate.Month, parsedDate.Day, int.Parse(timeStr.Substring(0, 2)), int.Parse(timeStr.Substring(2, 2)), 00);
            return $"{dateTime.ToString("MMM dd")}, {dateTime.ToString("hh:mm tt")}";
        }

        /// <summary>
        /// Builds one gateway request covering both legs. The hashed string is
        /// key|txnid|amount|productinfo|firstname|email|, then ten empty udf slots, each ending in
        /// a pipe, then the salt. The result is the encrypted JSON payload, or null when the hash
        /// comes back empty.
        /// </summary>
        private async Task<string> MakePaymentForCombinedBooking(BookingRequest model, BookingRequest returnFlight, string txnId, int portalId)
        {
            // The referer header is the base for the success and failure redirect URLs; if the
            // header is absent it becomes an empty string.
            var referer = HttpContext.Request.Headers["referer"].ToString();
            var portalURL = GetPortalURLById(portalId);
            string hashSequence = String.Empty;
            var paramList = new List<string>()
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

            // The order of paramList fixes the field order in the hashed string, so reordering it
            // changes the hash.
            foreach (var param in paramList)
            {
                if (param == "key")
                {
                    hashSequence += MerchantKey;
                    hashSequence += "|";
                }
                else if (param == "txnid")
                {
                    hashSequence += txnId;
                    hashSequence += "|";
                }
                else if (param == "amount")
                {
                    // The amount is the sum of both legs' prices, formatted with "g29" so no
                    // trailing zeros appear; for example, 1500.50 plus 2000.00 becomes "3500.5".
                    hashSequence += (model.Contract.TotalPrice + returnFlight.Contract.TotalPrice).ToString("g29");
                    hashSequence += "|";
                }
                else if (param == "firstname")
                {
                    hashSequence += model.PaymentDetail.Passangers.First().FirstName;
                    hashSequence += "|";
                }
                else if (param == "email")
                {
                    hashSequence += model.PaymentDetail.BillingDetails.ContactDetail.Email;
                    hashSequence += "|";
                }
                else if (param == "phone")
                {
                    hashSequence += model.PaymentDetail.BillingDetails.ContactDetail.ContactNo;
                    hashSequence += "|";
                }
                else if (param == "productinfo")
                {
                    hashSequence += "Online Ticket Booking";
                    hashSequence += "|";
                }
                else
                {
                    // Each udf slot contributes no value, only its separator.
                    hashSequence = hashSequence ?? "";
                    hashSequence += "|";
                }
            }

            // The salt follows the final separator, after all sixteen fields.
            hashSequence += Salt;
            var hash = Generatehash512(hashSequence).ToLower();
            if (!string.IsNullOrEmpty(hash))
            {
                // The CRM id is fetched only once a hash exists. The payload txnId_PortalID_crmId
                // is encrypted and carried in the success redirect's id query parameter. The
                // PortalID inside it is read from the model, not from the portalId argument.
                var crmId = await GenerateCRMId(model);
                var payload = string.Format("{0}_{1}_{2}", txnId, model.PortalID,  crmId);
                var encryptedPayload = DecryptStringAES.EncryptByAES(payload);
                dynamic expando = new System.Dynamic.ExpandoObject();
                (expando as IDictionary<string, object>).Add("hash", hash);
                (expando as IDictionary<string, object>).Add("txnid", txnId);
                (expando as IDictionary<string, object>).Add("key", MerchantKey);
                (expando as IDictionary<string, object>).Add("amount", model.Contract.TotalPrice + returnFlight.Contract.TotalPrice);
                (expando as IDictionary<string, object>).Add("firstname", model.PaymentDetail.Passangers.First().FirstName);
                (expando as IDictionary<string, object>).Add("email", model.PaymentDetail.BillingDetails.ContactDetail.Email);
                (expando as IDictionary<string, object>).Add("phone", model.PaymentDetail.BillingDetails.ContactDetail.ContactNo);
                (expando as IDictionary<string, object>).Add("productinfo", "Online Ticket Booking");
                (expando as IDictionary<string, object>).Add("optionalparam1", DecryptStringAES.EncryptByAES(referer + "flights/payment-success-confirmation?id=" + encryptedPayload + "&isTBO=true"));
                (expando as IDictionary<string, object>).Add("optionalparam2", DecryptStringAES.EncryptByAES(referer + "flights/payment-failed"));
                // The whole object, including the separately encrypted redirect URLs, is
                // serialized and encrypted again, so the caller receives a single opaque string.
                return DecryptStringAES.EncryptByAES(JsonConvert.SerializeObject(expando));
            }
            return null;
        }

        /// <summary>
        /// Maps known portal ids to base URLs; any unknown id falls back to the same URL as id 50.
        /// </summary>
        private string GetPortalURLById(int portalId)
        {
            switch (portalId)
            {
                case 50:
                    return "https://www.portal-one.example/";
                case 97:
                    return "https://www.portal-two.example/";
                case 91:
                    return "https://www.portal-three.example/";
                default:
                    return "https://www.portal-one.example/";
            }
        }

        /// <summary>
        /// Sends the fare quote response and the raw request JSON to GenerateTicket. Callers should
        /// check PNR rather than null, because an empty BookedFlightDetails comes back when the
        /// response or its PNR is missing.
        /// </summary>
        private BookedFlightDetails ProcessTBOBooking(string fareQuoteResponse, string bookingRequest, string txnId)
        {
            var pnrDetails = new BookedFlightDetails();
            var model = JsonConvert.DeserializeObject<BookingRequest>(bookingRequest);
            _logger.LogInformation("Process started for the generating ticket and request is  " + bookingRequest);
            var generateTicketResponse = _tboBroker.GenerateTicket(fareQuoteResponse, bookingRequest);
            // Each level is null-checked, so an incomplete broker response gives empty details. An
            // exception thrown by GenerateTicket is not caught here.
            if (generateTicketResponse != null && generateTicketResponse.Response != null && generateTicketResponse.Response.FlightItinerary != null && !string.IsNullOrEmpty(generateTicketResponse.Response.FlightItinerary.PNR))
            {
                _logger.LogInformation(string.Format("Process started saving informmation to the database with {0} and {1}",generateTicketResponse.Response.FlightItinerary.BookingId, generateTicketResponse.Response.FlightItinerary.PNR));
                pnrDetails.PNR = generateTicketResponse.Response.FlightItinerary.PNR;
                pnrDetails.BookingId = generateTicketResponse.Response.FlightItinerary.BookingId;
                pnrDetails.ItinaryPassanger = generateTicketResponse.Response.FlightItinerary;
                _logger.LogInformation("TBO Booking processing completed for the PNR: " + pnrDetails.PNR);

            }
            return pnrDetails;
        }
        /// <summary>
        /// Builds a TBO booking request from the search's ResultIndex and TraceId and one entry per
        /// payment-detail passenger. Every entry copies the shared billing address and contact
        /// details. The broker's fare quote response is returned unchanged, and broker exceptions
        /// reach the caller.
        /// </summary>
        private Zop.GDS.TBO.Entities.FareQuote.FareQuoteResponse ProcessTBOBooking(BookingRequest model)
        {
            var bookingRequest = new TBOBookingRequest();
            bookingRequest.ResultIndex = model.ResultIndex;
            bookingRequest.TraceId = model.TraceId;
            bookingRequest.Passengers = new List<ServiceUtility.DTO.Passenger>();
            var idx = 0;
            foreach (var pax in model.PaymentDetail.Passangers)
            {
                // The passenger type is cast to int and translated by GetActualPaxTypeAsPerTBO.
                // DOB goes through Convert.ToDateTime, which throws on text it cannot parse.
                bookingRequest.Passengers.Add(new ServiceUtility.DTO.Passenger()
                {
                    Title = pax.PaxTitle,
                    FirstName = pax.FirstName,
                    LastName = pax.LastName,
                    PaxType = GetActualPaxTypeAsPerTBO((int)pax.paxType),
                    DateOfBirth = Convert.ToDateTime(pax.DOB),
                    Gender = (int)pax.Gender,
                    PassportNo = pax.PassportNo,
                    PassportExpiry = pax.PassportExpiry,
                    PassportIssueDate = pax.PassportIssueDate,
                    AddressLine1 = model.PaymentDetail.BillingDetails.Street,
                    City = model.PaymentDetail.BillingDetails.City,
                    CountryCode = model.PaymentDetail.BillingDetails.CountryCode,
                    CellCountryCode = model.PaymentDetail.BillingDetails.CellCountryCode,
                    Nationality = pax.Nationality,
                    Email = model.PaymentDetail.BillingDetails.ContactDetail.Email,
                    ContactNo = model.PaymentDetail.BillingDetails.ContactDetail.ContactNo,
                    IsLeadPax = idx == 0 ? true :false,
                });
                // idx exists only to mark the first passenger in list order as the lead passenger.
                idx++;
            }
            var response = _tboBroker.BookFlight(bookingRequest);
            return response;
        }
    }
}
