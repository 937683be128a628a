// Stand-in for the Kiwi booking server (not rebuilt): a new id for each booking made, every call logged
// under the session id it hands back; confirmation and tickets go to the project's own Kiwi service.
using System;
using System.Threading.Tasks;
using CoreDbUtility.CRMAPIModel;
using ServiceUtility.DTO;
using ServiceUtility.Kiwi;
using ServiceUtility.Kiwi.Models;
using ServiceUtility.Services;

namespace Stubs.Suppliers
{
    public class KiwiBroker : IKiwiBroker
    {
        private readonly KiwiBookingService _kiwiBookingService;
        private readonly SearchLogService _searchLogService;

        public KiwiBroker(KiwiBookingService kiwiBookingService, SearchLogService searchLogService)
        {
            _kiwiBookingService = kiwiBookingService;
            _searchLogService = searchLogService;
        }

        public BookedFlightDetails ProcessBooking(BookingRequest request)
        {
            var sessionId = StandInIds.SearchId(request.Contract);
            var response = new BookedFlightDetails { SessionId = sessionId, Contract = request.Contract };
            if (StandInIds.HasDeparted(request.Contract))
            {
                response.IsBookingError = true;
                response.Error = "The flight has already departed.";
            }
            else
            {
                // Each booking made is a new one, even of the same flights for the same customer.
                var seed = Guid.NewGuid();
                response.KiwiBookingId = StandInIds.Number(seed);
                response.TransactionId = StandInIds.Pnr(new { seed, Transaction = true }).ToLower();
                response.Status = "Pending";
            }
            _searchLogService.Add(sessionId, "Kiwi", "ProcessBooking", request.Contract, response);
            return response;
        }

        public void SaveTravellerTicketsInfo(Booking booking, ConfirmBookingRequest request) => _kiwiBookingService.SaveTravellerTicketsInfo(booking, request);

        public Task<Booking> Confirm(string json) => _kiwiBookingService.Confirm(json);

        public object GetKiwiLogs(string searchId)
        {
            var logs = _searchLogService.Get(searchId, "Kiwi");
            return logs.Count == 0 ? null : logs;
        }

        public byte[] KiwiLogsExcel(string searchId) => _searchLogService.LogsToExcel(searchId, "Kiwi");
    }
}
