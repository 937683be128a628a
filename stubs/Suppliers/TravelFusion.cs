// Stand-in for the TravelFusion booking server (not rebuilt): it books a reference for each request and
// hands the processed-booking record of each booking it makes to the project's own service.
using System.Threading.Tasks;
using CoreDbUtility.ValsarioModel;
using Newtonsoft.Json;
using ServiceUtility.DTO;
using ServiceUtility.IServices;
using ServiceUtility.TravelFusion;

namespace Stubs.Suppliers
{
    public class TravelFusionBroker : ITravelFusionBroker
    {
        private readonly IProcessedBookingService _processedBookingService;
        private readonly ICRMService _crmService;

        public TravelFusionBroker(IProcessedBookingService processedBookingService, ICRMService crmService)
        {
            _processedBookingService = processedBookingService;
            _crmService = crmService;
        }

        // A flight that has left can't be booked; any other booking is made and ticketed later.
        public BookedFlightDetails ProcessBooking(BookingRequest request)
        {
            if (StandInIds.HasDeparted(request.Contract))
            {
                return new BookedFlightDetails { IsBookingError = true, Error = "The flight has already departed.", Status = "Failed" };
            }
            var reference = "TF" + StandInIds.Number(new { request.Contract.Trips, request.PaymentDetail.Passangers, request.BookingDateTime });
            _processedBookingService.Add(new ProcessedBooking { BookingReference = reference, Status = "BookingInProgress" });
            return new BookedFlightDetails { BookingReferenceNumber = reference, Status = "BookingInProgress" };
        }

        public ProcessDetailResponse ProcessBookingDetail(ProcessDetailRequest request)
        {
            var record = _processedBookingService.Get(request.BookingReference);
            return new ProcessDetailResponse { BookingReference = request.BookingReference, Status = record?.Status ?? "NotFound" };
        }

        // The request is the one saved on the booking that the processed-booking record links to.
        public async Task<(BookedFlightDetails bookingDetail, BookingRequest bookingRequest)> GetBookingDetail(string bookingRef)
        {
            var record = _processedBookingService.Get(bookingRef);
            var booking = record?.BookingId == null ? null : await _crmService.GetBookingDetailById(record.BookingId.Value);
            if (booking?.BookingRequest == null)
            {
                return (new BookedFlightDetails { Status = "NotFound" }, null);
            }
            record.Status = "Succeeded";
            _processedBookingService.Update(record);
            var request = JsonConvert.DeserializeObject<BookingRequest>(booking.BookingRequest);
            request.PNR = StandInIds.Pnr(bookingRef);
            request.BookingId = booking.Id.ToString();
            request.CRMId = request.BookingId;
            var detail = new BookedFlightDetails { PNR = request.PNR, BookingId = booking.Id, BookingReferenceNumber = bookingRef, Status = record.Status, Contract = request.Contract, Passangers = request.PaymentDetail.Passangers };
            return (detail, request);
        }
    }
}
