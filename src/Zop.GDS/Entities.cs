/*
 * Data shapes for a flight booking reply, a fare quote reply and card payment sales, plus one
 * asynchronous payment check by transaction id. A ticket reply nests Response, then
 * FlightItinerary, then a Passenger list whose items each carry one Ticket with its number. A sale
 * search reply gives a total count and, for each result, its status and incoming transaction code.
 */
using System.Collections.Generic;
using ServiceUtility.DTO;

namespace Zop.GDS.TBO.Entities.Booking
{
    public class Passanger
    {
        public Ticket Ticket { get; set; }
    }

    public class Ticket
    {
        public string TicketNumber { get; set; }
    }

    public class FlightItinerary
    {
        public string PNR { get; set; }
        public long BookingId { get; set; }
        public List<Passanger> Passenger { get; set; }
    }

    public class TicketResponse
    {
        /// <summary>
        /// Every level of this chain is null on a new object, so code reading
        /// Response.FlightItinerary.Passenger must check each step.
        /// </summary>
        public TicketResponseBody Response { get; set; }
    }

    public class TicketResponseBody
    {
        public FlightItinerary FlightItinerary { get; set; }
    }
}

namespace Zop.GDS.TBO.Entities.FareQuote
{
    public class FareQuoteResponse
    {
        public string TraceId { get; set; }
        public string ResultIndex { get; set; }
        /// <summary>
        /// These items are a Passenger type brought in by a using directive, not the Passanger
        /// class declared above.
        /// </summary>
        public List<Passenger> Passengers { get; set; }
    }
}

namespace Zop.GDS.Payments.ConnexPay.Models.Sales
{
    public class Sale
    {
        public string OrderNumber { get; set; }
        public string Status { get; set; }
        public string Guid { get; set; }
        public SaleCard Card { get; set; }
    }

    public class SaleCard
    {
        public string Last4 { get; set; }
        public string CardType { get; set; }
    }

    public class SearchSalesResponse
    {
        /// <summary>
        /// Nothing in this class ties this count to the number of items in SearchResultDTO.
        /// </summary>
        public int TotalResults { get; set; }
        public List<SaleSearchResult> SearchResultDTO { get; set; }
    }

    public class SaleSearchResult
    {
        public string Status { get; set; }
        public string IncomingTransactionCode { get; set; }
    }
}

namespace Zop.GDS.Payments.PayU.IServices
{
    public interface IPayuService
    {
        System.Threading.Tasks.Task<string> VerifyPayment(string transactionId);
    }
}
