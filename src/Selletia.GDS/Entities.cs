/*
 * Holds the payment gateway list and the per-flight baggage and meal options that BookingRequest
 * and PriceResponseModel carry.
 */
namespace Selletia.GDS.Payments.Enums
{
    /// <summary>
    /// Values follow declaration order from 0, so inserting a member renumbers any gateway stored
    /// or sent as a number.
    /// </summary>
    public enum PaymentGateways { PhonePe, Razorpay, Pinelabs, ConnexPay, PayU, HDFC }
}

namespace Selletia.GDS.TBO.Entities.SSR
{
    public class Baggage
    {
        public string FlightNumber { get; set; }
        public int Weight { get; set; }
        public decimal Price { get; set; }
    }

    public class Meal
    {
        public string FlightNumber { get; set; }
        public string Code { get; set; }
        public decimal Price { get; set; }
    }
}
