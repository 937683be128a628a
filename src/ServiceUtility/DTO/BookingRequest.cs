/*
 * Defines the request that carries one flight booking through to payment. It holds the priced
 * contract, passenger, billing and card data, chosen seats, baggage and meals, tracking fields and
 * supplier ids. CombinedBookingRequest and CombinedBookingResponse pair a departure leg with a
 * return leg, each with its own full request or result. The remaining classes are the nested
 * passenger, billing and contact shapes, plus sign-up and enquiry forms.
 */
using System;
using System.Collections.Generic;
using ServiceUtility.BookingServices.Payment;
using ServiceUtility.DTO.Indigo;
using ServiceUtility.Services.SeatMap;
using Zop.GDS.Payments.ConnexPay.Models.Sales;
using SSR = Selletia.GDS.TBO.Entities.SSR;

namespace ServiceUtility.DTO
{
    public class BookingRequest
    {
        /// <summary>
        /// An int here, while DTContract.PortalId is int?, so a contract may carry no portal while
        /// the request always has one (0 when unset).
        /// </summary>
        public int PortalID { get; set; }
        public DTContract Contract { get; set; }
        public PaymentViewModels PaymentDetail { get; set; }
        public string CRMId { get; set; }
        public string Remarks { get; set; }
        public string GDSName { get; set; }
        public decimal? Discount { get; set; }
        public bool? IsDifferentFlights { get; set; }
        public string VerifiedFlightResponse { get; set; }
        public string CRMTransId { get; set; }
        public string PCC { get; set; }
        public string BookingSupplier { get; set; }
        public List<SeatMapData> Seat { get; set; }
        /// <summary>
        /// Per-flight SSR options with weight and price, not the BaggageInfo held in the Baggage
        /// property further down.
        /// </summary>
        public List<SSR.Baggage> SelectedBaggage { get; set; }
        public List<SSR.Meal> Meal { get; set; }
        public Sale Sale { get; set; }
        public string OrderNumber { get; set; }
        public PaymentData PaymentData { get; set; }
        public string GateWayType { get; set; }
        public bool SaverService { get; set; }
        public bool WebCheckIn { get; set; }
        public bool SitTogether { get; set; }
        public string SelectedDepartBaggage { get; set; }
        public string SelectedReturnBaggage { get; set; }
        public string SelectedDepartCarryOnBaggage { get; set; }
        public string SelectedReturnCarryOnBaggage { get; set; }
        public List<DummyTravellerDetail> DummyTravellers { get; set; }
        public string UserIpAddress { get; set; }
        public string UserAgent { get; set; }
        public string PointOfSale { get; set; }
        public string RequestOrigin { get; set; }
        public string UserData { get; set; }
        public DateTime BookingDateTime { get; set; }
        /// <summary>
        /// A nullable total beside the non-nullable ServiceFee: an unset total reads null, while an
        /// unset fee reads 0.
        /// </summary>
        public decimal? BaggageTotal { get; set; }
        public decimal ServiceFee { get; set; }
        /// <summary>
        /// A long, while CRMTransId, KiwiTransactionId and PaymentData.TransactionId are strings.
        /// </summary>
        public long TransactionID { get; set; }
        public string PriceChangePNR { get; set; }
        public string ResultIndex { get; set; }
        public string TraceId { get; set; }
        public string PaymentId { get; set; }
        public string UTM_Source { get; set; }
        public string UTM_Term { get; set; }
        public string Referer { get; set; }
        public string Segment_Airline { get; set; }
        public string Depart_Flight_Number { get; set; }
        public string Return_Flight_Number { get; set; }
        public decimal? Price { get; set; }
        public bool IsDummyTicket { get; set; }
        public bool? IsCRMSearch { get; set; }
        public decimal? AgentMCO { get; set; }
        public BaggageInfo Baggage { get; set; }
        public int? KiwiBookingId { get; set; }
        public string KiwiTransactionId { get; set; }
        /// <summary>
        /// Typed as object, so any shape can be stored; readers must cast or serialize it to look
        /// inside.
        /// </summary>
        public object EmailResponse { get; set; }
        public string TripID { get; set; }
        public string PNR { get; set; }
        /// <summary>
        /// A string here, while BookedFlightDetails.BookingId is long and the Booking entity's Id
        /// is int, so moving it between them needs parsing.
        /// </summary>
        public string BookingId { get; set; }
    }

    /// <summary>
    /// Each leg is a complete BookingRequest, so a trip booked as two legs carries two contracts,
    /// two payment details and two passenger lists.
    /// </summary>
    public class CombinedBookingRequest
    {
        public BookingRequest DepartureFlight { get; set; }
        public BookingRequest ReturnFlight { get; set; }
    }

    public class CombinedBookingResponse
    {
        public BookedFlightDetails DepartureFlight { get; set; }
        public BookedFlightDetails ReturnFlight { get; set; }
    }

    public class MultiSSRRequest
    {
        public DTContract GdsRequest { get; set; }
        public IndigoRequest IndigoRequest { get; set; }
    }

    public class SignUpModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Typed as the Portals enum; a number with no named member still fits and prints as the
        /// number.
        /// </summary>
        public Portals PortalId { get; set; }
    }

    public class EnquiryData
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string ContactNo { get; set; }
        public string Message { get; set; }
    }

    public class PaymentViewModels
    {
        public List<PassangerDetails> Passangers { get; set; }
        public BillingDetails BillingDetails { get; set; }
        public CardDetails CardDetails { get; set; }
        /// <summary>
        /// The amount as supplied; nothing here checks it against DTContract.TotalPrice.
        /// </summary>
        public decimal TotalAmount { get; set; }
    }

    public class BillingDetails
    {
        public ContactDetail ContactDetail { get; set; }
        public string CellCountryCode { get; set; }
        public string CountryCode { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Name { get; set; }
    }

    public class CardDetails
    {
        public string CardHolderName { get; set; }
        /// <summary>
        /// Free text; this class enforces no expiry format.
        /// </summary>
        public string EXPDate { get; set; }
        public string CardNo { get; set; }
        public string CVV { get; set; }
    }

    public class ContactDetail
    {
        public string Email { get; set; }
        public string ContactNo { get; set; }
    }

    public class PassangerDetails
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        /// <summary>
        /// The PaxType enum here, while Passenger.PaxType is an int; convert between them by number
        /// (Adult 0, Child 1, Infant 2).
        /// </summary>
        public PaxType paxType { get; set; }
        public string DayOfBirth { get; set; }
        /// <summary>
        /// Months defines only November (11), so any other month value prints as its number, such
        /// as 3.
        /// </summary>
        public Months MonthOfBirth { get; set; }
        public string YearOFBirth { get; set; }
        /// <summary>
        /// The birth date appears both split into day, month and year and as one DOB string;
        /// nothing here keeps the two in step.
        /// </summary>
        public string DOB { get; set; }
        public string PaxTitle { get; set; }
        public int Gender { get; set; }
        public string PassportNo { get; set; }
        public string PassportExpiry { get; set; }
        public string PassportIssueDate { get; set; }
        public string Nationality { get; set; }
    }

    public class DummyTravellerDetail
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string ContactNo { get; set; }
    }

    /// <summary>
    /// A flat passenger shape with a real DateTime birth date and an IsLeadPax flag, unlike
    /// PassangerDetails, which keeps dates as strings.
    /// </summary>
    public class Passenger
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int PaxType { get; set; }
        public DateTime DateOfBirth { get; set; }
        public int Gender { get; set; }
        public string PassportNo { get; set; }
        public string PassportExpiry { get; set; }
        public string PassportIssueDate { get; set; }
        public string AddressLine1 { get; set; }
        public string City { get; set; }
        public string CountryCode { get; set; }
        public string CellCountryCode { get; set; }
        public string Nationality { get; set; }
        public string Email { get; set; }
        public string ContactNo { get; set; }
        public bool IsLeadPax { get; set; }
    }
}
