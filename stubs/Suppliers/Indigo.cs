// Stand-in for the Indigo booking server (not rebuilt): it prices and tickets what it is sent.
using System.Linq;
using System.Threading.Tasks;
using ServiceUtility.DTO;
using ServiceUtility.DTO.Indigo;
using ServiceUtility.IServices.IndigoServices;
using ServiceUtility.Models;
using ServiceUtility.Services.SeatMap;
using Selletia.GDS.TBO.Entities.SSR;

namespace Stubs.Suppliers
{
    public class IndigoBroker : IndigoService
    {
        private const decimal InfantFee = 1500m;

        // Seats, a meal and a 15 kg bag a flight, an infant fee per infant, the fares as the total.
        public Task<PriceResponseModel> PriceAndSellItinerary(IndigoRequest request)
        {
            var flights = request.Trips?.SelectMany(t => t.ListOfFlight).ToList() ?? new System.Collections.Generic.List<ServiceUtility.Flight>();
            var fareTotal = request.FareDetails?.Sum(x => x.TotalFareAmount) ?? 0;
            var infants = request.FareDetails?.Where(x => x.PaxType == PaxType.Infant).Sum(x => x.NOOFPax) ?? 0;
            var response = new PriceResponseModel { Success = flights.Count > 0, TotalPrice = fareTotal, InfantPrice = infants * InfantFee };
            foreach (var flight in flights)
            {
                response.Seats.Add(new SeatMapData { FlightNumber = flight.FlightNumber, FromCode = flight.FromCode, ToCode = flight.ToCode, Seats = StandInIds.SeatNumbers(), Price = 300m });
                response.Meals.Add(new Meal { FlightNumber = flight.FlightNumber, Code = "VGML", Price = 400m });
                response.Baggages.Add(new Baggage { FlightNumber = flight.FlightNumber, Weight = 15, Price = 1800m });
            }
            response.Rules = $"{flights.Count} flight(s): changes up to 2 hours before departure; cancellation fee 3500 per passenger per flight.";
            return Task.FromResult(response);
        }

        public Task<string> MultiTicket(BookingRequest request)
        {
            return Task.FromResult(StandInIds.HasDeparted(request.Contract) ? null : StandInIds.Pnr(new { Supplier = "Indigo", request.CRMId, request.Contract.Trips }));
        }
    }
}
