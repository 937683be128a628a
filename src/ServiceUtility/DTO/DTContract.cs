/*
 * Describes a priced itinerary: trips made of flights, fare lines per passenger type, extra taxes
 * and totals, plus supplier, engine and trip-type tags. BookingRequest and BookedFlightDetails
 * carry it, and HelperFunctions.IsFlightDomestic walks its trips' flights.
 */
using System.Collections.Generic;

namespace ServiceUtility.DTO
{
    public class DTContract
    {
        public int? PortalId { get; set; }
        public List<Trip> Trips { get; set; }
        public List<FareDetail> FareDetails { get; set; }
        /// <summary>
        /// A stored total; it is not derived here from the trips, fares, taxes, fee or baggage
        /// fields.
        /// </summary>
        public decimal TotalPrice { get; set; }
        public bool IsMTIDomestic { get; set; }
        public string Supplier { get; set; }
        public EngineType Engine { get; set; }
        public bool? IsBRBService { get; set; }
        public List<TermsRouterTax> OtherTaxes { get; set; }
        public decimal ServiceFee { get; set; }
        public decimal BaggageTotalPrice { get; set; }
        public string ChargedCurrency { get; set; }
        public string TotalTravelTime { get; set; }
        public bool? IsLORRIRIADomestic { get; set; }
        public FlightTripType TripType { get; set; }
        public bool IsMultiCity { get; set; }
    }

    public class Trip
    {
        public string GdsName { get; set; }
        public List<Flight> ListOfFlight { get; set; }
        public string TotalTripTime { get; set; }
        public decimal TripTotalPrice { get; set; }
    }

    public class FareDetail
    {
        public PaxType PaxType { get; set; }
        public decimal TotalFareAmount { get; set; }
        public int NOOFPax { get; set; }
        /// <summary>
        /// Typed as object, so the tax breakdown can take any shape; TotalTaxAmount is the decimal
        /// figure kept beside it.
        /// </summary>
        public object Taxes { get; set; }
        public decimal TotalTaxAmount { get; set; }
    }

    public class TermsRouterTax
    {
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string Name { get; set; }
    }
}
