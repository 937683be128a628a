/*
 * Adds a Booking controller helper that writes a PNR against a CRM record; it uses only crmId and
 * pnr and blocks until the write completes.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using ServiceUtility.DTO;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
        // Records the trip's airline PNR in the booking's PNR history.
        private void UpdateTripReturnPNR(string crmId, DTContract contract, PaymentViewModels paymentDetail, BookedFlightDetails bookingResponse, BookingRequest request, string pnr, int portalId, string bookingCrmId, string tripId)
        {
            // Convert.ToInt32 gives 0 for a null crmId and throws on non-numeric text; Wait()
            // rethrows a failed task as AggregateException.
            _crmService.AddPNRHistory(Convert.ToInt32(crmId), pnr).Wait();
        }
    }
}
