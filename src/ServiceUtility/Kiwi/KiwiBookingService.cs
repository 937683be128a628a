/*
 * Updates stored bookings from a supplier's webhook JSON and from a ticket confirmation request.
 * Each method opens its own CoreDbContext and saves before returning. Confirm locates the booking
 * through KiwiBookingId and sets its status and PNR. SaveTravellerTicketsInfo writes ticket
 * numbers onto travellers matched by first and last name, adding any traveller it cannot match.
 */
using System.Linq;
using System.Threading.Tasks;
using Root = BookingAPI.Controllers.Root;
using CoreDbUtility;
using CoreDbUtility.CRMAPIModel;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ServiceUtility.DTO;
using ServiceUtility.Kiwi.Models;

namespace ServiceUtility.Kiwi
{
    /// <summary>
    /// The project's own bookkeeping of Kiwi bookings: the webhook's confirmation and the travellers' tickets.
    /// </summary>
    public class KiwiBookingService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public KiwiBookingService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        // The booking is confirmed once every segment of the itinerary has its PNR.
        public async Task<Booking> Confirm(string json)
        {
            var webhook = JsonConvert.DeserializeObject<Root>(json);
            using var db = _dbFactory.CreateDbContext();
            // webhook.bid is matched against the KiwiBookingId that CRMService.SaveInitialBooking
            // stores. When nothing matches, null is returned and nothing is saved.
            var booking = await db.Bookings.FirstOrDefaultAsync(x => x.KiwiBookingId == webhook.bid);
            if (booking == null)
            {
                return null;
            }
            var segments = webhook.itinerary?.segments;
            // The Count > 0 test is needed because All is true on an empty list, which would
            // otherwise confirm a booking with an empty Pnr.
            if (segments != null && segments.Count > 0 && segments.All(x => !string.IsNullOrEmpty(x.pnr)))
            {
                // Example: segment PNRs AB1, AB1 and CD2 give the stored text "AB1,CD2".
                booking.Pnr = string.Join(",", segments.Select(x => x.pnr).Distinct());
                booking.FinalBookingStatus = PaymentStatus.Confirmed.ToString();
            }
            else
            {
                // One segment without a PNR keeps the whole booking Pending and leaves its
                // previous Pnr in place.
                booking.FinalBookingStatus = PaymentStatus.Pending.ToString();
            }
            await db.SaveChangesAsync();
            return booking;
        }

        public void SaveTravellerTicketsInfo(Booking booking, ConfirmBookingRequest request)
        {
            using var db = _dbFactory.CreateDbContext();
            // Travellers are loaded once, so matching happens in memory with case-sensitive
            // ordinal comparison. Rows added in the loop are not in this list, so two unmatched
            // passengers with the same name become two rows. Two passengers matching the same
            // existing row leave it with the last ticket number.
            var travellers = db.BookingTravellers.Where(x => x.BookingId == booking.Id).ToList();
            foreach (var passenger in request.Passengers)
            {
                var traveller = travellers.FirstOrDefault(x => x.FirstName == passenger.FirstName && x.LastName == passenger.LastName);
                if (traveller == null)
                {
                    traveller = new BookingTraveller { BookingId = booking.Id, FirstName = passenger.FirstName, LastName = passenger.LastName };
                    db.BookingTravellers.Add(traveller);
                }
                traveller.TicketNumber = passenger.TicketNumber;
            }
            db.SaveChanges();
        }
    }
}
