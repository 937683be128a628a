/*
 * Describes one flight leg with its airports, carriers, terminals and times, plus a cancellation
 * made of per-trip airline PNRs. Trip.ListOfFlight holds the legs, and
 * HelperFunctions.IsFlightDomestic reads each leg's DepartCountryCode.
 */
using System;
using System.Collections.Generic;

namespace ServiceUtility
{
    public class Flight
    {
        public string DepartCountryCode { get; set; }
        public string AirportFromCity { get; set; }
        public string FromCode { get; set; }
        public string FromAirportName { get; set; }
        /// <summary>
        /// Dates and times are kept as strings with no format fixed here; departeddate below is the
        /// only DateTime field.
        /// </summary>
        public string DepartureDate { get; set; }
        public string DepartureTime { get; set; }
        public string AirportToCity { get; set; }
        public string ToCode { get; set; }
        public string ToAirportName { get; set; }
        public string ArrivalDate { get; set; }
        public string ArrivalTime { get; set; }
        public string MarketingCarrier { get; set; }
        public string OperatingCarrier { get; set; }
        public string AirlineName { get; set; }
        public string FlightNumber { get; set; }
        public string ClassOfService { get; set; }
        public string OriginTerminal { get; set; }
        public string DestinationTerminal { get; set; }
        public DateTime departeddate { get; set; }
        /// <summary>
        /// The leg's position within its trip, as supplied; nothing here sorts the list by it.
        /// </summary>
        public int FlightSeqNo { get; set; }
    }

    public class Cancellation
    {
        public IEnumerable<CancellationTrip> Trip { get; set; }
    }

    public class CancellationTrip
    {
        public string TripType { get; set; }
        public string AirlinePNR { get; set; }
    }
}
