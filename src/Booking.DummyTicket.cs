/*
 * Handles the dummy-ticket flow of the booking controller: building an encrypted payment-form
 * payload, completing a paid ticket, and recording a payment failure. MakeDummyTicketPayment signs
 * the gateway fields with the merchant key and salt and embeds an encrypted "ticketId_txnId" token
 * in the success callback URL. ProcessDummyTicket later decrypts that token, resolves the portal
 * from the referer, checks the payment, books the flight and stores the PNR. It then fetches the
 * ticket from the CRM API. Ticket state advances through notes, PaymentSuccess,
 * UpdateProcessComplete and UpdatePNR on _dummyTicketService.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using ServiceUtility;
using ServiceUtility.AmadeusRef;
using ServiceUtility.DTO;
using ServiceUtility.Entities;
using ServiceUtility.Helpers;
using ServiceUtility.Helpers.Http;
using ServiceUtility.IServices;
using ServiceUtility.Services;
using ServiceUtility.Services.PhonePe;
using CoreDbUtility.CRMAPIModel;
using Microsoft.Extensions.Logging;
using PuppeteerSharp;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Selletia.GDS.Payments.Enums;
using Zop.GDS.Payments.PayU.IServices;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        #region For Dummy Ticket Generation


        [HttpPost("ProcessDummyTicket")]
        public async Task<object> ProcessDummyTicket(string id)
        {
            // The referer decides the portal; local development origins on ports 3000 and 3001 are
            // mapped to a fixed host so that the lookup below still finds a portal.
            string txtURL = HttpContext.Request.Headers["referer"].ToString();
            if (txtURL == "http://localhost:3000/" || txtURL == "http://localhost:3001/")
            {
                txtURL = "https://www.prirono.com";
            }
            var domain = HelperFunctions.GetDomain(txtURL).ToLower().Trim();
            // Hosts are compared trimmed and lower-cased, and the first matching portal wins.
            var portalInfo = PortalSettings.Instance.Portals.FirstOrDefault(x => x.HostAddress.ToLower().Trim() == domain);
            if (portalInfo == null)
            {
                _logger.LogInformation("Portal not found");
                return new APIResponseEntity<BookedFlightDetails>()
                {
                    Message = "Portal not found",
                    Success = false,
                };
            }
            // A '+' in the encrypted token turns into a space when the query string is decoded, so
            // it is restored before decryption.
            id = id.Replace(" ", "+");
            // The decrypted text must be the "ticketId_txnId" string built in
            // MakeDummyTicketPayment; part 0 is the ticket id and part 1 the gateway transaction
            // id.
            var decodedResponse = DecryptStringAES.DecryptByAES(id).Split('_');
            var ticketId = decodedResponse[0];
            var transactionId = decodedResponse[1];
            _logger.LogInformation("Dummy Ticket Generation Process Started, TicketId => " + ticketId + " & TxnId => " + transactionId);
            var dummyTicket = await _dummyTicketService.Get(ticketId);
            // This early exit returns an anonymous object rather than an APIResponseEntity, so
            // callers see the same Message and Success shape either way.
            if (dummyTicket == null)
                return new { Message = "Booking not found", Success = false };

            // Payment is verified only for PhonePe and HDFC, whose form is PayU's; any other gateway
            // type leaves paymentDetail empty and the request ends as a payment error.
            string paymentDetail = string.Empty;
            // PhonePe status is looked up by ticket id, while the HDFC check uses the transaction
            // id from the token.
            if (dummyTicket.GateWayType.Equals(PaymentGateways.PhonePe.ToString()))
                paymentDetail = await _phonePeService.PhonePeStatusCheck(ticketId);
            if (dummyTicket.GateWayType.Equals(PaymentGateways.HDFC.ToString()))
                paymentDetail = await _payuService.VerifyPayment(transactionId);
            
            // The duplicate guard runs after the gateway lookup, so a repeated call still queries
            // the gateway. A null ProcessCompleted counts as not completed.
            if (dummyTicket.IsTicketSend || (dummyTicket.ProcessCompleted != null && (bool)dummyTicket.ProcessCompleted))
            {
                _emailSender.SendErrorMail("Dummy Ticket already Send", "Dummy Ticket Duplicate Try: " + dummyTicket.Id.ToString());
                return new APIResponseEntity<BookedFlightDetails>()
                {
                    Message = "Ticket already Sent",
                    Success = false,
                    CrmId = ticketId
                };
            }

            // An empty result covers both a failed verification and an unsupported gateway; the
            // note keeps the transaction id for manual follow-up.
            if (string.IsNullOrEmpty(paymentDetail))
            {
                await _dummyTicketService.AddDummyTicketNote(new DummyTicketNotes
                {
                    Note = string.Format("No Payment Detail Found with TxnId:{0}", transactionId),
                    DummyTicketId = dummyTicket.Id
                });
                return new APIResponseEntity<BookedFlightDetails>()
                {
                    Message = "Payment detail not found",
                    Success = false,
                    IsPaymentError = true,
                };
            }
            await _dummyTicketService.AddDummyTicketNote(new DummyTicketNotes
            {
                Note = string.Format("<strong>Payment type is : {0}</strong>", dummyTicket.GateWayType),
                DummyTicketId = dummyTicket.Id
            });

            // The booking request was stored as JSON with the ticket; its PaymentDetail is rebuilt
            // from scratch below.
            var request = JsonConvert.DeserializeObject<BookingRequest>(dummyTicket.BookingRequest);

            request.PaymentDetail = new PaymentViewModels()
            {
                Passangers = new List<PassangerDetails>()
            };

            // Each dummy traveller becomes an adult passenger. Only the names are copied, and
            // every passenger gets the same fixed birth date.
            foreach (var traveller in request.DummyTravellers)
            {
                var passanger = new PassangerDetails
                {
                    FirstName = traveller.FirstName,
                    LastName = traveller.LastName,
                    paxType = PaxType.Adult,
                    DayOfBirth = "05",
                    MonthOfBirth = Months.November,
                    YearOFBirth = "1988"
                };
                request.PaymentDetail.Passangers.Add(passanger);
            }

            _logger.LogInformation("Payment status confirmed, Bank Reference Number =>{0}", paymentDetail);
            // Payment is marked successful before booking, and the process is marked complete
            // whether or not booking succeeds. A failed booking therefore trips the duplicate
            // guard on retry and must be finished offline, as the note below says.
            await _dummyTicketService.PaymentSuccess(dummyTicket.Id, paymentDetail);
            var bookingResponse = await _amadeusBrokerService.BookFlight(request);
            
            await _dummyTicketService.UpdateProcessComplete(dummyTicket);
            
            if (bookingResponse == null || string.IsNullOrEmpty(bookingResponse.PNR))
            {
                await _dummyTicketService.AddDummyTicketNote(new DummyTicketNotes
                {
                    
                    Note = "<strong>PNR Not created for some reason, Need to create Offline and Share Dummy Ticket</strong>",
                    DummyTicketId = dummyTicket.Id
                });               
                // The error mail carries the serialized response, or a marker when the response
                // was null.
                _emailSender.SendErrorMail($"Booking failed with Response :{(bookingResponse == null ? "Response Found as null" : JsonConvert.SerializeObject(bookingResponse))}","Dummy Ticket PNR Created Issue : " + dummyTicket.Id.ToString());

                return new { Message = "Booking could not be processed.", Success = false };
            }

            // The PNR is saved first. The CRM download endpoint is then called with the ticket id,
            // and its raw reply is returned as ResponseData.
            await _dummyTicketService.UpdatePNR(dummyTicket.Id, bookingResponse.PNR);
            var responseData = await HttpFunctions.Request(_config.GetSection("CRMAPIBaseURL").Value + "api/Public/DownloadDummyTicket/" + dummyTicket.Id.ToString());
            return new { Message = "Booking generated.", Success = true, ResponseData = responseData, CrmId = dummyTicket.Id };
        }

        [HttpPost("TrackDummyPaymentFailure")]
        public async Task<bool> TrackDummyPaymentFailure(string id, string error)
        {
            var bookingData = await _crmService.GetDummyTicketById(id);
            // The error text is HTML-encoded because it is wrapped in <strong> markup for both the
            // note and the mail.
            var encodedError = System.Net.WebUtility.HtmlEncode(error);
            if (bookingData != null)
            {
                await _dummyTicketService.AddDummyTicketNote(new DummyTicketNotes
                {
                    Note = "<strong>" + encodedError + "</strong>",
                    DummyTicketId = bookingData.Id
                });
            }
            // The mail is sent even when no ticket was found, with an empty id suffix. The method
            // returns true in every case.
            _emailSender.SendErrorMail("<strong>"+encodedError+"</strong>", "Dummy Ticket Payment Failed for Pay U -"+(bookingData != null ? bookingData.Id.ToString(): string.Empty));
            return true;
        }

        #endregion

        /// <summary>
        /// Builds the gateway form as an encrypted JSON object: it hashes the signed fields, adds
        /// the plain fields and encrypted callback URLs, then encrypts the whole payload. It
        /// returns null if hashing yields nothing.
        /// </summary>
        private string MakeDummyTicketPayment(BookingRequest model, string uniqueId, decimal bookingPrice, string txnId)
        {
            string txtURL = HttpContext.Request.Headers["referer"].ToString();
            string hashVarsSeq;
            // This order fixes the signed string: key|txnid|amount|productinfo|firstname|email,
            // then ten udf slots, then the salt.
            string[] hashVarsList = new string[]
            {
                "key","txnid","amount","productinfo","firstname","email",
                "udf1","udf2","udf3","udf4","udf5","udf6","udf7","udf8","udf9","udf10"
            };
            // The charge is the ticket's price: DummyTicketPrice (500) per passenger summed over all fare
            // details, so two fare lines with 2 and 1 passengers give 1500; the same integer goes into
            // the hash and into p.amount, so both must change together.
            int amount = (int)bookingPrice;

            hashVarsSeq = string.Empty;

            foreach (string hash_var in hashVarsList)
            {
                if (hash_var == "key")
                {
                    hashVarsSeq += MerchantKey;
                    hashVarsSeq += '|';
                }
                else if (hash_var == "txnid")
                {
                    hashVarsSeq += txnId;
                    hashVarsSeq += '|';
                }
                else if (hash_var == "amount")
                {
                    // For an int, "g29" prints plain digits, so a price of 1500 signs as "1500",
                    // matching p.amount.
                    hashVarsSeq += amount.ToString("g29");
                    hashVarsSeq += '|';
                }
                else if (hash_var == "firstname")
                {
                    // The first dummy traveller is the payer; an empty traveller list cannot be
                    // signed.
                    hashVarsSeq += model.DummyTravellers[0].FirstName;
                    hashVarsSeq += '|';
                }
                else if (hash_var == "email")
                {
                    hashVarsSeq += model.DummyTravellers[0].Email;
                    hashVarsSeq += '|';
                }
                else if (hash_var == "phone")
                {
                    hashVarsSeq += model.DummyTravellers[0].ContactNo;
                    hashVarsSeq += '|';
                }
                else if (hash_var == "productinfo")
                {
                    hashVarsSeq += "Online Ticket Booking";
                    hashVarsSeq += '|';
                }
                else
                {
                    // Each udf slot adds only a separator, so the ten empty slots give ten '|'
                    // after the email's own separator.
                    hashVarsSeq = hashVarsSeq ?? "";
                    hashVarsSeq += '|';
                }
            }

            hashVarsSeq += Salt;

            // The hash text is lower-cased before it is sent.
            var hash = Generatehash512(hashVarsSeq).ToLower();
            if (!string.IsNullOrEmpty(hash))
            {
                // This "uniqueId_txnId" token is what ProcessDummyTicket decrypts and splits on
                // '_'.
                var postResponse = string.Format("{0}_{1}", uniqueId, txnId);
                var encTicketId = DecryptStringAES.EncryptByAES(postResponse);
                dynamic p = new ExpandoObject();
                p.hash = hash;
                p.txnid = txnId;
                p.key = MerchantKey;
                p.amount = amount;
                p.firstname = model.DummyTravellers.First().FirstName;
                p.email = model.DummyTravellers.First().Email;
                p.phone = model.DummyTravellers.First().ContactNo;
                p.productinfo = "Online Ticket Booking";
                // Both callback URLs are built from the referer and encrypted separately. The
                // success URL carries the encrypted token plus plain uid and txnId, while the
                // failure URL carries only the plain ids.
                p.optionalparam1 = DecryptStringAES.EncryptByAES(txtURL + "api/dummy-payment-success?id=" + encTicketId + "&uid=" + uniqueId + "&txnId=" + txnId);
                p.optionalparam2 = DecryptStringAES.EncryptByAES(txtURL + "api/dummy-payment-failed?id=" + uniqueId + "&txnId=" + txnId);
                return DecryptStringAES.EncryptByAES(JsonConvert.SerializeObject(p));
            }

            return null;
        }
    }
}
