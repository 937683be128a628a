/*
 * Describes the outcome of a booking attempt. It holds the PNR and ids, and flags for sold-out,
 * changed price, invalid flight, and booking or payment errors. It also carries the contract and
 * passengers, the chosen extras and the contact data. HelperFunctions.IsFlightDomestic reads its
 * Contract to decide whether a trip is domestic.
 */
using System;
using System.Collections.Generic;
using ServiceUtility.Services.SeatMap;
using Zop.GDS.TBO.Entities.Booking;

namespace ServiceUtility.DTO
{
    public class BookedFlightDetails
    {
        public long BookingId { get; set; }
        public string PNR { get; set; }
        public bool SoldOut { get; set; }
        public bool IsPriceChanged { get; set; }
        public bool IsFlightInvalid { get; set; }
        public decimal NewPrice { get; set; }
        public DTContract Contract { get; set; }
        /// <summary>
        /// Nullable, so an unknown value is kept apart from false.
        /// </summary>
        public bool? IsDifferentFlights { get; set; }
        public string GDSName { get; set; }
        public List<PassangerDetails> Passangers { get; set; }
        public string Email { get; set; }
        public string ContactNumber { get; set; }
        public string CellCountryCode { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue; SavedBookingTime below is nullable
        /// and reads null when unset.
        /// </summary>
        public DateTime BookingDateTime { get; set; }
        public bool SaverService { get; set; }
        public bool WebCheckIn { get; set; }
        public bool SitTogether { get; set; }
        public string SelectedDepartBaggage { get; set; }
        public string SelectedReturnBaggage { get; set; }
        public string SelectedDepartCarryOnBaggage { get; set; }
        public string SelectedReturnCarryOnBaggage { get; set; }
        public bool IsBookingError { get; set; }
        public bool IsPaymentError { get; set; }
        public string Error { get; set; }
        public decimal ServiceFee { get; set; }
        public string EncodedData { get; set; }
        public string cCVerificationURL { get; set; }
        public string Status { get; set; }
        public string Remarks { get; set; }
        public string BookingReferenceNumber { get; set; }
        public decimal? BaggageTotal { get; set; }
        public FlightItinerary ItinaryPassanger { get; set; }
        /// <summary>
        /// A plain bool, while HelperFunctions.IsFlightDomestic returns bool? and yields null when
        /// any departure country is missing, so copying its result needs a choice for null.
        /// </summary>
        public bool IsDomestic { get; set; }
        public DateTime? SavedBookingTime { get; set; }
        public List<BaggageInfo> CheckedBaggage { get; set; }
        /// <summary>
        /// long? here, but int? on BookingRequest and on the Booking entity.
        /// </summary>
        public long? KiwiBookingId { get; set; }
        public string TransactionId { get; set; }
        public string SessionId { get; set; }
        public List<SeatMapData> SelectedSeats { get; set; }
        public decimal? Discount { get; set; }
        public string ConfirmationLink { get; set; }
        public Cancellation Cancellation { get; set; }
        public List<DummyTravellerDetail> DummyTravellers { get; set; }
    }

    /// <summary>
    /// Holds only a price; BookingRequest uses it for its single Baggage property, separate from
    /// the SSR baggage list there.
    /// </summary>
    public class BaggageInfo
    {
        public decimal Price { get; set; }
    }

    public class AuthorizePaymentResponseDTO
    {
        public string Status { get; set; }
    }
}
