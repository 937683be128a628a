/*
 * Gathers small shapes used across the services: payment results and payment data, an airline
 * request, and the pricing response with seat, baggage and meal lists. It also holds seat map
 * data, a generic API reply, and request and response models for several suppliers. Only
 * PriceResponseModel sets defaults; the rest start with nulls and zeros.
 */
using System.Collections.Generic;
using ServiceUtility.DTO;
using ServiceUtility.Services.SeatMap;
using Selletia.GDS.TBO.Entities.SSR;

namespace ServiceUtility.BookingServices.Payment
{
    public class ProcessPaymentResponse
    {
        public string redirect_url { get; set; }
    }

    public class PaymentData
    {
        public string TransactionId { get; set; }
        public int PortalId { get; set; }
        public string CRMId { get; set; }
        public string Referer { get; set; }
    }
}

namespace ServiceUtility.DTO.Indigo
{
    public class IndigoRequest
    {
        public string GdsName { get; set; }
        /// <summary>
        /// Uses the same Trip and FareDetail types as DTContract, so a contract's lists can be
        /// handed over as they are.
        /// </summary>
        public List<Trip> Trips { get; set; }
        public List<FareDetail> FareDetails { get; set; }
    }
}

namespace ServiceUtility.Models
{
    public class PriceResponseModel
    {
        /// <summary>
        /// The lists start empty, so callers can add to or count them without a null check.
        /// </summary>
        public List<SeatMapData> Seats { get; set; } = new List<SeatMapData>();
        public List<Baggage> Baggages { get; set; } = new List<Baggage>();
        public List<Meal> Meals { get; set; } = new List<Meal>();
        /// <summary>
        /// False by default, so a response that is never marked stays a failure.
        /// </summary>
        public bool Success { get; set; }
        public decimal InfantPrice { get; set; }
        public object Rules { get; set; }
        public decimal TotalPrice { get; set; }
    }
}

namespace ServiceUtility.Services.SeatMap
{
    public class SeatMapData
    {
        public string FlightNumber { get; set; }
        public string FromCode { get; set; }
        public string ToCode { get; set; }
        /// <summary>
        /// Seats for the flight and segment named above, so one entry covers one leg.
        /// </summary>
        public List<string> Seats { get; set; }
        public decimal Price { get; set; }
    }
}

namespace ServiceUtility.Entities
{
    public class APIResponseEntity<T>
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public string CrmId { get; set; }
        public bool IsPaymentError { get; set; }
    }
}

namespace ServiceUtility.Emailer
{
    public enum EmailRequestTypes { Book }
}

namespace ServiceUtility.RapidOApi
{
    public class IpCountryResponse
    {
        public string country { get; set; }
    }
}

namespace ServiceUtility.Kiwi.Models
{
    // Kiwi's confirm-booking JSON: snake_case keys, its passengers named as in the webhook (BookingAPI.cs).
    public class ConfirmBookingRequest
    {
        /// <summary>
        /// A long, while BookingRequest holds KiwiBookingId as int?, so its value must be taken out
        /// of the nullable before assigning here.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("booking_id")]
        public long BookingId { get; set; }
        /// <summary>
        /// It has no JsonProperty, so with default Newtonsoft settings its key is "Passengers" as
        /// written; System.Text.Json ignores all these attributes and would use the C# names.
        /// </summary>
        public List<ConfirmBookingPassenger> Passengers { get; set; }
    }

    public class ConfirmBookingPassenger
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string FirstName { get; set; }
        [Newtonsoft.Json.JsonProperty("surname")]
        public string LastName { get; set; }
        [Newtonsoft.Json.JsonProperty("gds_ticket_number")]
        public string TicketNumber { get; set; }
    }
}

namespace ServiceUtility.TravelFusion
{
    public class ProcessDetailRequest
    {
        public string BookingReference { get; set; }
    }

    public class ProcessDetailResponse
    {
        public string BookingReference { get; set; }
        public string Status { get; set; }
    }
}

namespace ServiceUtility.TBO
{
    public class TBOBookingRequest
    {
        public string ResultIndex { get; set; }
        public string TraceId { get; set; }
        /// <summary>
        /// Reuses the flat Passenger shape from ServiceUtility.DTO, with a DateTime birth date,
        /// rather than PassangerDetails.
        /// </summary>
        public List<Passenger> Passengers { get; set; }
    }
}
