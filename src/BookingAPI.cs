/*
 * Plain property classes that mirror a JSON booking document. Root holds baggage, an itinerary of
 * segments and a list of transactions, and each segment nests its carriers, departure and arrival
 * times and passengers. Property names keep the JSON's snake_case, so Newtonsoft binds them by
 * name without extra attributes. Members typed object accept whatever value the JSON holds, and
 * money amounts stay as strings, so nothing numeric is parsed while reading.
 */
using System;
using System.Collections.Generic;

namespace BookingAPI.Controllers
{
    /// <summary>
    /// Holds both passenger fields (name, pnr, ticket, documents) and bag fields (category,
    /// dimensions, count); Baggage stores a list of it and Passengers a single instance.
    /// </summary>
    public class _81219109
    {
        public string name { get; set; }
        public string surname { get; set; }
        public string birthday { get; set; }
        public string pnr { get; set; }
        public object gds_ticket_number { get; set; }
        public object boarding_document_link { get; set; }
        public object mobile_boarding_document_link { get; set; }
        public string category { get; set; }
        /// <summary>
        /// A missing key leaves these ints at 0, but a JSON null here makes Newtonsoft throw,
        /// because int is not nullable.
        /// </summary>
        public int height { get; set; }
        public int width { get; set; }
        public int length { get; set; }
        public int weight { get; set; }
        public int count { get; set; }
    }

    public class AmountCurrency
    {
        public string amount { get; set; }
        public string currency { get; set; }
    }

    /// <summary>
    /// Same shape as AmountCurrency, bound from a transaction's amount_eur.
    /// </summary>
    public class AmountEur
    {
        public string amount { get; set; }
        public string currency { get; set; }
    }

    public class Arrival
    {
        public Time time { get; set; }
    }

    public class Baggage
    {
        /// <summary>
        /// The JSON key is the digit string 81219109, which cannot be a C# identifier, so the
        /// attribute maps it to the underscore-prefixed property; any other key under baggage is
        /// dropped.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("81219109")]
        public List<_81219109> _81219109 { get; set; }
    }

    public class Carrier
    {
        public string code { get; set; }
        public string name { get; set; }
        public string public_code { get; set; }
        public string segment_code { get; set; }
    }

    public class Departure
    {
        public Time time { get; set; }
    }

    public class Itinerary
    {
        public List<Segment> segments { get; set; }
        public object boarding_documents_link { get; set; }
        public object mobile_boarding_documents_link { get; set; }
        public string eticket_link { get; set; }
        public string invoice_link { get; set; }
    }

    public class OperatingCarrier
    {
        public string code { get; set; }
        public string name { get; set; }
        public string public_code { get; set; }
        public string segment_code { get; set; }
    }

    public class Passengers
    {
        /// <summary>
        /// Same key mapping as in Baggage, but here the value binds as one object rather than a
        /// list.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("81219109")]
        public _81219109 _81219109 { get; set; }
    }

    public class Root
    {
        public int bid { get; set; }
        public string type { get; set; }
        public string mmb_link { get; set; }
        public string trigger { get; set; }
        public Baggage baggage { get; set; }
        public Itinerary itinerary { get; set; }
        public List<object> credit_card_links { get; set; }
        public List<Transaction> transactions { get; set; }
        /// <summary>
        /// Kept as a string like the other amounts, so no number or culture parsing happens when
        /// the JSON is read.
        /// </summary>
        public string transactions_total_eur { get; set; }
    }

    public class Segment
    {
        public string type { get; set; }
        public string src { get; set; }
        public string dst { get; set; }
        public string iata { get; set; }
        /// <summary>
        /// A missing key leaves this non-nullable DateTime at DateTime.MinValue, and a JSON null
        /// throws.
        /// </summary>
        public DateTime departure_time_utc { get; set; }
        public string pnr { get; set; }
        /// <summary>
        /// Typed object, so it accepts null, a date string or any other JSON value without failing.
        /// </summary>
        public object pnr_availability_from_utc { get; set; }
        public DateTime boarding_document_availability_from_utc { get; set; }
        public DateTime boarding_document_availability_to_utc { get; set; }
        public object boarding_documents_link { get; set; }
        public object mobile_boarding_documents_link { get; set; }
        public List<object> card_copy_links { get; set; }
        public Carrier carrier { get; set; }
        public OperatingCarrier operating_carrier { get; set; }
        public string cabin_class { get; set; }
        public Departure departure { get; set; }
        public Arrival arrival { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword return serve as the property name, so it binds the JSON
        /// key return.
        /// </summary>
        public object @return { get; set; }
        public Passengers passengers { get; set; }
    }

    public class Time
    {
        /// <summary>
        /// The same instant is held twice, as UTC and as the local clock time.
        /// </summary>
        public DateTime utc { get; set; }
        public DateTime local { get; set; }
    }

    public class Transaction
    {
        public AmountCurrency amount_currency { get; set; }
        public AmountEur amount_eur { get; set; }
        public string type { get; set; }
        public object extra_id { get; set; }
        public DateTime created_at { get; set; }
    }
}
