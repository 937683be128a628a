/*
 * Plain entity and result classes with no behaviour of their own; most are mapped as tables by
 * CoreDbContext, where EF Core takes each Id property as the key. Child rows such as notes,
 * travellers, payments, PNR history, price and merchant summaries and services point back to a
 * Booking only through an int BookingId. There are no navigation properties, so EF Core sets up no
 * relationship, and the link is kept by whoever writes the rows. BookingPayment and
 * PaymentSubmitCheck are not among the context's sets and only carry data between calls.
 */
using System;

namespace CoreDbUtility.CRMAPIModel
{
    public class Booking
    {
        public int Id { get; set; }
        public string Pnr { get; set; }
        /// <summary>
        /// Nullable, so the column holds three states (null, false, true); a test such as
        /// ProcessCompleted != true picks up both null and false.
        /// </summary>
        public bool? ProcessCompleted { get; set; }
        public string VerifyFlightResponse { get; set; }
        public string BookingRequest { get; set; }
        public DateTime BookingDate { get; set; }
        public string FinalBookingStatus { get; set; }
        public string TransactionId { get; set; }
        public int PortalId { get; set; }
        public string Email { get; set; }
        public string ContactNo { get; set; }
        public string BookingReference { get; set; }
        /// <summary>
        /// Nullable int, while BookedFlightDetails holds KiwiBookingId as long?, so copying across
        /// needs a cast, and ids above int.MaxValue (2147483647) will not fit.
        /// </summary>
        public int? KiwiBookingId { get; set; }
        public string ChargedSupplier { get; set; }
        /// <summary>
        /// Stored as a binary column (BLOB on SQLite); a null array leaves the column null.
        /// </summary>
        public byte[] Report { get; set; }
    }

    public class BookingNotes
    {
        public int Id { get; set; }
        /// <summary>
        /// A plain int with no relationship in the model, so a note can name a booking id that has
        /// no Booking row.
        /// </summary>
        public int BookingId { get; set; }
        public string Note { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class BookingTraveller
    {
        public int Id { get; set; }
        public int BookingId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Pnr { get; set; }
        public string ReturnPnr { get; set; }
        public string TicketNumber { get; set; }
    }

    public class PaymentHistory
    {
        public int Id { get; set; }
        public int BookingId { get; set; }
        /// <summary>
        /// A whole-number column, unlike the decimal amounts in PriceSummary and MerchantSummary,
        /// so a fractional amount cannot be held here.
        /// </summary>
        public long Amount { get; set; }
        public string GdsName { get; set; }
        public string TransactionId { get; set; }
        public string Gateway { get; set; }
        public string PaymentReference { get; set; }
    }

    public class PnrHistory
    {
        public int Id { get; set; }
        public int BookingId { get; set; }
        public string Pnr { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class PriceSummary
    {
        public int Id { get; set; }
        public int BookingId { get; set; }
        public decimal FareTotal { get; set; }
        public decimal OtherTaxesTotal { get; set; }
        public decimal ServiceFee { get; set; }
        /// <summary>
        /// Stored as given; nothing in this class computes it from FareTotal, OtherTaxesTotal and
        /// ServiceFee or checks it against them.
        /// </summary>
        public decimal TotalPrice { get; set; }
        public string Currency { get; set; }
    }

    public class MerchantSummary
    {
        public int Id { get; set; }
        public int BookingId { get; set; }
        public string Merchant { get; set; }
        public decimal Amount { get; set; }
    }

    public class BookingService
    {
        public int Id { get; set; }
        public int BookingId { get; set; }
        public string Service { get; set; }
    }

    public class SearchLog
    {
        public int Id { get; set; }
        public string SearchId { get; set; }
        public string Supplier { get; set; }
        public string Method { get; set; }
        /// <summary>
        /// Request and Response hold whole payloads as text, so row size grows with the payloads.
        /// </summary>
        public string Request { get; set; }
        public string Response { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class DummyTicket
    {
        public int Id { get; set; }
        public DateTime BookingDate { get; set; }
        public string BookingRequest { get; set; }
        public string PaymentTransactionId { get; set; }
        public decimal Price { get; set; }
        public string UniqueId { get; set; }
        public string Site { get; set; }
        public string PaymentStatus { get; set; }
        public string Status { get; set; }
        public bool IsTestingTicket { get; set; }
        public string Email { get; set; }
        public string GateWayType { get; set; }
        public bool IsTicketSend { get; set; }
        /// <summary>
        /// Nullable like Booking.ProcessCompleted, giving three states, while IsTicketSend and
        /// IsTestingTicket default to false.
        /// </summary>
        public bool? ProcessCompleted { get; set; }
        public string PaymentReference { get; set; }
        public string Pnr { get; set; }
    }

    public class DummyTicketNotes
    {
        public int Id { get; set; }
        /// <summary>
        /// Links to DummyTicket.Id by value only; DummyTraveller does the same through TicketId.
        /// </summary>
        public int DummyTicketId { get; set; }
        public string Note { get; set; }
    }

    public class DummyTraveller
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Contact { get; set; }
        public string Email { get; set; }
        public int TicketId { get; set; }
    }

    public class HolidayInquiry
    {
        public int Id { get; set; }
        public string ContactNo { get; set; }
        public DateTime TravelDate { get; set; }
        public string PackageType { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Email { get; set; }
        public string Location { get; set; }
    }
}

namespace CoreDbUtility.ValsarioModel
{
    public class BookingPayment
    {
        public string VerifyFlightResponse { get; set; }
    }

    public class ProcessedBooking
    {
        public int Id { get; set; }
        public string BookingReference { get; set; }
        /// <summary>
        /// Nullable, so a processed record can exist with no booking id set; BookingReference is
        /// kept alongside it.
        /// </summary>
        public int? BookingId { get; set; }
        public string Status { get; set; }
    }
}

namespace ServiceUtility.IServices.Superpnr
{
    public class DomesticPaymentTransaction
    {
        public int Id { get; set; }
        public string TransactionId { get; set; }
        public string BookingRequest { get; set; }
        public string FareQuoteResponse { get; set; }
        public string BookFlightResponse { get; set; }
        public int PortalId { get; set; }
        /// <summary>
        /// Non-nullable flags default to false, so a new row reads as neither quoted successfully
        /// nor paid until they are set.
        /// </summary>
        public bool IsFareQuoteSuccess { get; set; }
        public bool IsPaid { get; set; }
    }

    public class RoundTripTransaction
    {
        /// <summary>
        /// The key is a long, unlike the int keys of the other entities.
        /// </summary>
        public long Id { get; set; }
        public string BookingRequest { get; set; }
        public string Pnrs { get; set; }
        public string PnrType { get; set; }
        public byte[] Report { get; set; }
    }

    public class PaymentSubmitCheck
    {
        /// <summary>
        /// Defaults to false, so a freshly created check reads as unable to proceed.
        /// </summary>
        public bool CanProceed { get; set; }
        public string Message { get; set; }
    }
}
