// Stand-in for the Amadeus GDS servers (not rebuilt): it plays the remote side from the request it gets
// and logs every call it serves under the search id of the request's flights.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ServiceUtility.DTO;
using ServiceUtility.Services;
using ServiceUtility.Services.SeatMap;
using Selletia.GDS.TBO.Entities.SSR;

namespace Stubs.Suppliers
{
    public class AmadeusBroker : ServiceUtility.AmadeusRef.IAmadeusBroker
    {
        private readonly SearchLogService _searchLogService;

        public AmadeusBroker(SearchLogService searchLogService)
        {
            _searchLogService = searchLogService;
        }

        // Sold out when a flight has left; repriced when the fare details add up to more than the total.
        public Task<BookedFlightDetails> VerifyFlight(BookingRequest request)
        {
            var contract = JsonConvert.DeserializeObject<DTContract>(JsonConvert.SerializeObject(request.Contract));
            var response = new BookedFlightDetails { Contract = contract, SessionId = StandInIds.SearchId(contract), SoldOut = StandInIds.HasDeparted(contract) };
            var fareTotal = contract.FareDetails.Sum(x => x.TotalFareAmount);
            if (fareTotal > contract.TotalPrice)
            {
                response.IsPriceChanged = true;
                response.NewPrice = fareTotal;
                contract.TotalPrice = fareTotal;
            }
            _searchLogService.Add(response.SessionId, "Amadeus", "VerifyFlight", request.Contract, response);
            return Task.FromResult(response);
        }

        public Task<BookedFlightDetails> BookFlight(BookingRequest request)
        {
            var response = new BookedFlightDetails { Contract = request.Contract, SessionId = StandInIds.SearchId(request.Contract), SoldOut = StandInIds.HasDeparted(request.Contract) };
            if (!response.SoldOut)
            {
                response.PNR = StandInIds.Pnr(new { request.CRMId, request.Contract.Trips, Passangers = request.PaymentDetail?.Passangers?.Select(x => x.FirstName + " " + x.LastName) });
                // Each trip's airline PNR, outbound (O) or inbound (I) by the trip's flight sequence.
                response.Cancellation = new ServiceUtility.Cancellation { Trip = request.Contract.Trips.Select(t => new ServiceUtility.CancellationTrip { TripType = t.ListOfFlight.First().FlightSeqNo == 2 ? "I" : "O", AirlinePNR = StandInIds.Pnr(new { response.PNR, t.ListOfFlight.First().FlightNumber }) }).ToList() };
            }
            _searchLogService.Add(response.SessionId, "Amadeus", "BookFlight", request.Contract, response);
            return Task.FromResult(response);
        }

        public byte[] AmadeusLogsExcel(string searchId) => _searchLogService.LogsToExcel(searchId, "Amadeus");

        // One seat map a flight: rows 1 to 5, seats A to F, each priced at 2% of the fare per flight.
        public Task<List<SeatMapData>> GetSeatMaps(BookingRequest request)
        {
            var flights = request.Contract.Trips.SelectMany(t => t.ListOfFlight).ToList();
            var seatPrice = decimal.Round(request.Contract.TotalPrice / flights.Count * 0.02m, 2);
            var seatMaps = flights.Select(f => new SeatMapData
            {
                FlightNumber = f.FlightNumber,
                FromCode = f.FromCode,
                ToCode = f.ToCode,
                Seats = StandInIds.SeatNumbers(),
                Price = seatPrice
            }).ToList();
            _searchLogService.Add(StandInIds.SearchId(request.Contract), "Amadeus", "SeatMap", request.Contract, seatMaps);
            return Task.FromResult(seatMaps);
        }

        // Two checked bags a flight, 15 and 25 kg, priced at 5% and 8% of the fare per flight.
        public Task<List<Baggage>> GetBaggages(BookingRequest request)
        {
            var flights = request.Contract.Trips.SelectMany(t => t.ListOfFlight).ToList();
            var flightFare = request.Contract.TotalPrice / flights.Count;
            var baggages = flights.SelectMany(f => new[]
            {
                new Baggage { FlightNumber = f.FlightNumber, Weight = 15, Price = decimal.Round(flightFare * 0.05m, 2) },
                new Baggage { FlightNumber = f.FlightNumber, Weight = 25, Price = decimal.Round(flightFare * 0.08m, 2) }
            }).ToList();
            _searchLogService.Add(StandInIds.SearchId(request.Contract), "Amadeus", "Baggage", request.Contract, baggages);
            return Task.FromResult(baggages);
        }
    }

    public class AmadeusUSBroker : ServiceUtility.AmadeusUSRef.IAmadeusBroker
    {
    }
}
