/*
 * Keeps the CRM booking record: the Bookings row with its request JSON, contact data, transaction
 * id and PNR, plus travellers, notes, payment history and PNR history. Each method opens and
 * disposes its own CoreDbContext. The booking id used by the other methods comes from
 * SaveInitialBooking or CreateBookingIdWithContactInformation. SaveInitialBooking reuses the row
 * named by model.CRMId, so a row first created with contact data alone is filled in when that id
 * is passed back. UpdateCurrentBooking sets the PNR and completion flag, and
 * UpdateTravellersTicketPNR copies PNRs onto the traveller rows that SaveInitialBooking wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CoreDbUtility;
using CoreDbUtility.CRMAPIModel;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ServiceUtility.DTO;
using ServiceUtility.IServices;

namespace ServiceUtility.Services
{
    public class CRMService : ICRMService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public CRMService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        // Saves the booking under its CRM id when one was created before, else under a new id.
        public async Task<int> SaveInitialBooking(BookingRequest model, object arg2 = null, object arg3 = null)
        {
            using var db = _dbFactory.CreateDbContext();
            Booking booking = null;
            // TryParse sends a null or non-numeric CRMId to the new-row path instead of throwing.
            // A numeric CRMId with no row also adds a new row, which gets a fresh generated id
            // rather than crmId.
            if (int.TryParse(model.CRMId, out var crmId))
            {
                booking = await db.Bookings.FindAsync(crmId);
            }
            if (booking == null)
            {
                booking = new Booking();
                db.Bookings.Add(booking);
            }
            booking.BookingRequest = JsonConvert.SerializeObject(model);
            booking.VerifyFlightResponse = model.VerifiedFlightResponse;
            booking.TransactionId = model.CRMTransId;
            // An unset BookingDateTime, which is DateTime's default value, is replaced with the
            // current UTC time.
            booking.BookingDate = model.BookingDateTime == default ? DateTime.UtcNow : model.BookingDateTime;
            booking.PortalId = model.PortalID;
            booking.Email = model.PaymentDetail?.BillingDetails?.ContactDetail?.Email;
            booking.ContactNo = model.PaymentDetail?.BillingDetails?.ContactDetail?.ContactNo;
            booking.KiwiBookingId = model.KiwiBookingId;
            // This first save is what gives a new booking its generated Id, which the traveller
            // rows below need.
            await db.SaveChangesAsync();

            // Travellers are replaced as a whole, so re-saving the same model leaves one row per
            // passenger instead of duplicates. Ticket numbers and PNRs on the old rows are lost.
            db.BookingTravellers.RemoveRange(db.BookingTravellers.Where(x => x.BookingId == booking.Id));
            // A missing PaymentDetail or passenger list adds no travellers, but the removal above
            // still clears the existing ones.
            foreach (var passanger in model.PaymentDetail?.Passangers ?? new List<PassangerDetails>())
            {
                db.BookingTravellers.Add(new BookingTraveller { BookingId = booking.Id, FirstName = passanger.FirstName, LastName = passanger.LastName });
            }
            await db.SaveChangesAsync();
            return booking.Id;
        }

        public async Task AddBookingNote(BookingNotes note)
        {
            using var db = _dbFactory.CreateDbContext();
            db.BookingNotes.Add(note);
            await db.SaveChangesAsync();
        }

        public Task AddBookingNote(int bookingId, string note)
        {
            return AddBookingNote(new BookingNotes { BookingId = bookingId, Note = note, CreatedOn = DateTime.UtcNow });
        }

        public void SavePaymentHistory(int bookingId, long amount, string gdsName, string transactionId, string gateway)
        {
            using var db = _dbFactory.CreateDbContext();
            // PaymentReference is left empty here, and UpdatePaymentHistory fills it later for the
            // booking's unreferenced rows.
            db.PaymentHistories.Add(new PaymentHistory { BookingId = bookingId, Amount = amount, GdsName = gdsName, TransactionId = transactionId, Gateway = gateway });
            db.SaveChanges();
        }

        public async Task<DummyTicket> GetDummyTicketById(string id)
        {
            using var db = _dbFactory.CreateDbContext();
            return await db.DummyTickets.FirstOrDefaultAsync(x => x.UniqueId == id);
        }

        public async Task UpdateCurrentBooking(int bookingId, string pnr, string bookingReference, string bookingRequestJson = null)
        {
            using var db = _dbFactory.CreateDbContext();
            // The booking must exist, because a null from FindAsync makes the next assignment
            // throw.
            var booking = await db.Bookings.FindAsync(bookingId);
            booking.Pnr = pnr;
            booking.BookingReference = bookingReference;
            // A null or empty pnr sets ProcessCompleted back to false even if it was true.
            // SuperFaresService.CheckPaymentCanBeSubmitted then allows payment again.
            booking.ProcessCompleted = !string.IsNullOrEmpty(pnr);
            if (bookingRequestJson != null)
            {
                booking.BookingRequest = bookingRequestJson;
            }
            await db.SaveChangesAsync();
        }

        public async Task<int> CreateBookingIdWithContactInformation(BookingRequest model)
        {
            using var db = _dbFactory.CreateDbContext();
            // Only portal, contact and date are set. The request JSON and transaction id arrive
            // when SaveInitialBooking is called with CRMId set to this id.
            var booking = new Booking
            {
                PortalId = model.PortalID,
                Email = model.PaymentDetail?.BillingDetails?.ContactDetail?.Email,
                ContactNo = model.PaymentDetail?.BillingDetails?.ContactDetail?.ContactNo,
                BookingDate = DateTime.UtcNow
            };
            db.Bookings.Add(booking);
            await db.SaveChangesAsync();
            return booking.Id;
        }

        public async Task<Booking> GetBookingDetailByUniqueId(string uniqueId)
        {
            if (string.IsNullOrEmpty(uniqueId))
            {
                return null;
            }
            using var db = _dbFactory.CreateDbContext();
            // The unique id is compared with TransactionId, which SaveInitialBooking copies from
            // model.CRMTransId.
            return await db.Bookings.FirstOrDefaultAsync(x => x.TransactionId == uniqueId);
        }

        public async Task<Booking> GetBookingDetailByKiwiId(int kiwiBookingId)
        {
            using var db = _dbFactory.CreateDbContext();
            return await db.Bookings.FirstOrDefaultAsync(x => x.KiwiBookingId == kiwiBookingId);
        }

        public async Task<Booking> GetBookingDetailById(int bookingId)
        {
            using var db = _dbFactory.CreateDbContext();
            return await db.Bookings.FindAsync(bookingId);
        }

        public async Task UpdatePaymentHistory(string paymentReference, int bookingId)
        {
            using var db = _dbFactory.CreateDbContext();
            // Rows that already carry a reference are filtered out, so earlier payments keep
            // theirs. The rows are tracked, and one SaveChanges after the loop writes them all.
            foreach (var payment in db.PaymentHistories.Where(x => x.BookingId == bookingId && x.PaymentReference == null))
            {
                payment.PaymentReference = paymentReference;
            }
            await db.SaveChangesAsync();
        }

        public async Task AddPNRHistory(int bookingId, string pnr)
        {
            using var db = _dbFactory.CreateDbContext();
            // Each call adds a row, so the history keeps every PNR the booking has had, including
            // repeats.
            db.PnrHistories.Add(new PnrHistory { BookingId = bookingId, Pnr = pnr, CreatedOn = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        // The first PNR is the outbound one, the last the return one.
        public void UpdateTravellersTicketPNR(List<string> pnrs, int bookingId)
        {
            using var db = _dbFactory.CreateDbContext();
            foreach (var traveller in db.BookingTravellers.Where(x => x.BookingId == bookingId))
            {
                // First and Last throw InvalidOperationException on an empty list. Example:
                // ["AB1","CD2"] sets Pnr to AB1 and ReturnPnr to CD2; with three entries, the
                // middle one is not stored.
                traveller.Pnr = pnrs.First();
                traveller.ReturnPnr = pnrs.Last();
            }
            db.SaveChanges();
        }
    }
}
