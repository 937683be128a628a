/*
 * Declares the contracts that the booking code calls for record keeping, mail, payment gateways
 * and flight suppliers, grouped by namespace. CRMService, DummyTicketService, EmailSender,
 * HolidayInquiryService, ProcessedBookingService, ValsaRioService, SuperFaresService and
 * BRBService implement the record-keeping and mail contracts, and each of their calls opens and
 * disposes its own database context. GDSMethods uses the AmadeusRef broker for verification, seat
 * maps and baggage. Two interfaces share the simple name IAmadeusBroker, so the namespace decides
 * which one a caller gets. Some members return Task and others run synchronously, so callers must
 * await only the former.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CoreDbUtility.CRMAPIModel;
using CoreDbUtility.ValsarioModel;
using ServiceUtility.BookingServices.Payment;
using ServiceUtility.DTO;
using ServiceUtility.DTO.Indigo;
using ServiceUtility.Emailer;
using ServiceUtility.Kiwi.Models;
using ServiceUtility.Models;
using ServiceUtility.Services.SeatMap;
using ServiceUtility.TBO;
using ServiceUtility.TravelFusion;
using Selletia.GDS.TBO.Entities.SSR;
using Zop.GDS.Payments.ConnexPay.Models.Sales;
using Zop.GDS.TBO.Entities.Booking;
using Zop.GDS.TBO.Entities.FareQuote;

namespace ServiceUtility.IServices
{
    public interface ICRMService
    {
        /// <summary>
        /// Returns the booking's database id. In CRMService, the row named by model.CRMId is reused
        /// when that id parses and exists; otherwise a new row is added and its generated id is
        /// returned.
        /// </summary>
        Task<int> SaveInitialBooking(BookingRequest model, object arg2 = null, object arg3 = null);
        Task AddBookingNote(BookingNotes note);
        /// <summary>
        /// CRMService builds a BookingNotes with a UTC CreatedOn and passes it to the other
        /// overload.
        /// </summary>
        Task AddBookingNote(int bookingId, string note);
        void SavePaymentHistory(int bookingId, long amount, string gdsName, string transactionId, string gateway);
        Task<DummyTicket> GetDummyTicketById(string id);
        /// <summary>
        /// ProcessCompleted becomes true exactly when pnr is non-empty. A null bookingRequestJson
        /// keeps the stored request JSON.
        /// </summary>
        Task UpdateCurrentBooking(int bookingId, string pnr, string bookingReference, string bookingRequestJson = null);
        Task<int> CreateBookingIdWithContactInformation(BookingRequest model);
        /// <summary>
        /// CRMService matches uniqueId against Booking.TransactionId and returns null for a null or
        /// empty id.
        /// </summary>
        Task<Booking> GetBookingDetailByUniqueId(string uniqueId);
        Task<Booking> GetBookingDetailByKiwiId(int kiwiBookingId);
        Task<Booking> GetBookingDetailById(int bookingId);
        /// <summary>
        /// Only payment rows of the booking that still have no PaymentReference get this reference.
        /// Rows that already have one keep theirs.
        /// </summary>
        Task UpdatePaymentHistory(string paymentReference, int bookingId);
        Task AddPNRHistory(int bookingId, string pnr);
        /// <summary>
        /// The first list entry goes to each traveller's Pnr and the last to ReturnPnr, so a
        /// one-entry list sets both to the same value.
        /// </summary>
        void UpdateTravellersTicketPNR(List<string> pnrs, int bookingId);
    }

    public interface IDummyTicketService
    {
        Task<DummyTicket> Get(string uniqueId);
        Task AddDummyTicketNote(DummyTicketNotes note);
        /// <summary>
        /// Sets the ticket's PaymentStatus to the text "Confirmed" and stores the reference.
        /// </summary>
        Task PaymentSuccess(int ticketId, string paymentReference);
        Task UpdateProcessComplete(DummyTicket ticket);
        Task UpdatePNR(int ticketId, string pnr);
        Task Add(DummyTicket ticket);
        void AddTravellers(List<DummyTraveller> travellers);
    }

    public interface IEmailSender
    {
        void SendErrorMail(string message, string subject = null);
        /// <summary>
        /// EmailSender attaches the bytes as Ticket.pdf and skips cc and bcc when they are empty.
        /// </summary>
        void SendBookingMail(string to, string body, byte[] attachment, string cc, int portalId, string subject, string bcc = null);
        /// <summary>
        /// EmailSender serializes type, portal and data into one JSON body and mails it to the
        /// QueueTo address on a thread-pool task.
        /// </summary>
        Task SendEmailViaQueue(EmailRequestTypes type, object data, int portalId);
    }

    public interface IHolidayInquiryService
    {
        Task Add(HolidayInquiry inquiry);
    }

    public interface IPinLabService
    {
        Task<object> GetPaymentToken(PaymentData paymentData);
        Task<string> VerifySignature(string transactionId);
    }

    public interface IProcessedBookingService
    {
        /// <summary>
        /// Returns null when no row has this BookingReference.
        /// </summary>
        ProcessedBooking Get(string bookingReference);
        /// <summary>
        /// ProcessedBookingService passes the record to DbSet.Update, which marks all its columns
        /// modified.
        /// </summary>
        void Update(ProcessedBooking record);
        void Add(ProcessedBooking record);
    }

    public interface IValsaRioService
    {
        /// <summary>
        /// The returned BookingPayment carries only VerifyFlightResponse. It is null when no
        /// booking has this TransactionId.
        /// </summary>
        BookingPayment GetBookingPaymentByTransactionID(string transactionId);
        void UpdateChargedSuppliers(int bookingId, string supplier);
        void SaveBookingReport(long bookingId, byte[] report);
    }
}

namespace ServiceUtility.IServices.Superpnr
{
    public interface ISuperFaresService
    {
        /// <summary>
        /// The key is the id of a RoundTripTransaction row, as returned by InsertTransaction.
        /// </summary>
        void SaveBookingReport(long transactionId, byte[] report);
        /// <summary>
        /// Sets IsPaid on every domestic transaction row with this id and returns those rows
        /// ordered by Id; returns an empty list when none exist.
        /// </summary>
        List<DomesticPaymentTransaction> UpdateDomesticPaymentStatus(string transactionId);
        long InsertTransaction(BookingRequest request, string pnrs, string pnrType);
        void SaveDomesticBookingHistory(BookingRequest request, string transactionId, string requestJson, string fareQuoteJson, string bookFlightJson, int portalId, bool isFareQuoteSuccess);
        byte[] GetBookingReport(long id);
        /// <summary>
        /// The id is parsed as an int booking key. A stored request without CRMId gets the booking
        /// id filled in.
        /// </summary>
        Task<BookingRequest> GetBookingRequest(string id);
        /// <summary>
        /// CanProceed is false, with a message, when the booking is missing, already has a PNR or
        /// is marked complete.
        /// </summary>
        Task<PaymentSubmitCheck> CheckPaymentCanBeSubmitted(string id);
        Task<object> FetchBookingResponse(string id);
    }
}

namespace ServiceUtility.IServices.IndigoServices
{
    public interface IndigoService
    {
        Task<PriceResponseModel> PriceAndSellItinerary(IndigoRequest request);
        Task<string> MultiTicket(BookingRequest request);
    }
}

namespace ServiceUtility.AmadeusRef
{
    public interface IAmadeusBroker
    {
        /// <summary>
        /// GDSMethods reads SoldOut and IsPriceChanged from the VerifyFlight result and sets
        /// IsDifferentFlights on it.
        /// </summary>
        Task<BookedFlightDetails> BookFlight(BookingRequest request);
        Task<BookedFlightDetails> VerifyFlight(BookingRequest request);
        byte[] AmadeusLogsExcel(string searchId);
        Task<List<SeatMapData>> GetSeatMaps(BookingRequest request);
        Task<List<Baggage>> GetBaggages(BookingRequest request);
    }

    public class AmadeusGetway
    {
        private readonly BookingRequest _request;
        private readonly bool _isLive;

        public AmadeusGetway(BookingRequest request, bool isLive)
        {
            _request = request;
            _isLive = isLive;
        }
    }
}

namespace ServiceUtility.AmadeusUSRef
{
    /// <summary>
    /// This interface declares no members. GDSMethods writes out
    /// ServiceUtility.AmadeusRef.IAmadeusBroker in full to avoid this name.
    /// </summary>
    public interface IAmadeusBroker
    {
    }
}

namespace ServiceUtility.BookingServices.BRBService
{
    public interface IBRBService
    {
        /// <summary>
        /// BRBService stores service.ToString(), or the text "BRB Service" when service is null.
        /// </summary>
        void SaveService(object service, int bookingId);
    }
}

namespace ServiceUtility.Kiwi
{
    public interface IKiwiBroker
    {
        BookedFlightDetails ProcessBooking(BookingRequest request);
        void SaveTravellerTicketsInfo(Booking booking, ConfirmBookingRequest request);
        /// <summary>
        /// KiwiBookingService has a method with this signature, which returns null when no booking
        /// carries the webhook's bid.
        /// </summary>
        Task<Booking> Confirm(string json);
        object GetKiwiLogs(string searchId);
        byte[] KiwiLogsExcel(string searchId);
    }
}

namespace ServiceUtility.Payments.ConnexPay
{
    public interface IConnexPaySale
    {
        Task<bool> CancelSaleByID(string saleId);
        Task SavePaymentTransaction(Sale sale, BookingRequest request);
        /// <summary>
        /// Returns the search response paired with a string. portalId defaults to 0 when omitted.
        /// </summary>
        Task<(SearchSalesResponse, string)> VerifyTransaction(string orderNumber, int portalId = 0);
    }
}

namespace ServiceUtility.Services.PhonePe
{
    public interface IPhonePeService
    {
        Task<string> PhonePeMethod(int bookingId, string mobileNumber, long amount, string gdsName, string transactionId, int portalId, string referer);
        Task<string> PhonePeStatusCheck(string transactionId);
    }
}

namespace ServiceUtility.TBO
{
    public interface ITBOBroker
    {
        TicketResponse GenerateTicket(string fareQuoteResponse, string bookingRequest);
        FareQuoteResponse BookFlight(TBOBookingRequest request);
    }
}

namespace ServiceUtility.TravelFusion
{
    public interface ITravelFusionBroker
    {
        BookedFlightDetails ProcessBooking(BookingRequest request);
        ProcessDetailResponse ProcessBookingDetail(ProcessDetailRequest request);
        /// <summary>
        /// The named tuple returns both the booked details and the booking request for the
        /// reference.
        /// </summary>
        Task<(BookedFlightDetails bookingDetail, BookingRequest bookingRequest)> GetBookingDetail(string bookingRef);
    }
}
