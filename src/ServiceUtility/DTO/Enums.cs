/*
 * Named values shared by the DTOs. Unless a value is set explicitly, each enum counts from 0 in
 * declaration order, so reordering members changes the numbers behind any stored or sent value.
 */
namespace ServiceUtility.DTO
{
    public enum PaxType { Adult, Child, Infant }

    public enum PaymentStatus { Pending, Confirmed }

    /// <summary>
    /// Explicit ids: HelperFunctions.GetAppNamebyPortalId turns 95 into that member's name, and an
    /// unlisted id such as 51 into "51".
    /// </summary>
    public enum Portals
    {
        Prirono = 50,
        Selnovio = 91,
        Valsarios = 93,
        Zopflights = 95,
        Brasario = 96,
        Velsaren = 97,
        Priteza = 100,
        ValsariosIn = 104,
        PritezaIn = 105,
        PritezaEs = 106
    }

    public enum Suppliers { Sabre_1, Indigo }

    public enum GDS { Amadeus, Indigo, Galileo_1G, TBO, KiwiTBO, NDC }

    public enum EngineType { None }

    public enum FlightTripType { OneWay, Return, Multicity }

    public enum Months { November = 11 }

    public enum PNRType { ROUNDPNR }

    public enum DummyTicketStatus { Unavailable }
}
