// Stand-in for the TBO booking server (not rebuilt): fare quotes and tickets derived from the request.
using System.Linq;
using Newtonsoft.Json;
using ServiceUtility.TBO;
using Zop.GDS.TBO.Entities.Booking;
using Zop.GDS.TBO.Entities.FareQuote;

namespace Stubs.Suppliers
{
    public class TBOBroker : ITBOBroker
    {
        public FareQuoteResponse BookFlight(TBOBookingRequest request)
        {
            if (string.IsNullOrEmpty(request.TraceId) || request.Passengers.Count == 0)
            {
                return null;
            }
            return new FareQuoteResponse { TraceId = request.TraceId, ResultIndex = request.ResultIndex, Passengers = request.Passengers };
        }

        // A PNR and booking id for the quote, and one ticket number a passenger; no ticket without a quote.
        public TicketResponse GenerateTicket(string fareQuoteResponse, string bookingRequest)
        {
            if (string.IsNullOrEmpty(fareQuoteResponse))
            {
                return new TicketResponse();
            }
            var fareQuote = JsonConvert.DeserializeObject<FareQuoteResponse>(fareQuoteResponse);
            var seed = new { fareQuote.TraceId, fareQuote.ResultIndex };
            return new TicketResponse
            {
                Response = new TicketResponseBody
                {
                    FlightItinerary = new FlightItinerary
                    {
                        PNR = StandInIds.Pnr(seed),
                        BookingId = StandInIds.Number(seed),
                        Passenger = fareQuote.Passengers.Select((p, i) => new Passanger { Ticket = new Ticket { TicketNumber = (StandInIds.Number(new { seed, p.FirstName, p.LastName, i }) % 1000000000L).ToString("0000000000") } }).ToList()
                    }
                }
            };
        }
    }
}
