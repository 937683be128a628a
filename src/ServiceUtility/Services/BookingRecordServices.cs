/*
 * Stores and reads back records kept around a booking: dummy tickets, holiday inquiries,
 * processed-booking markers, booking payment fields, round-trip and domestic payment transactions,
 * and extra services. Every method creates its own CoreDbContext from the injected factory, works
 * on it and disposes it. Entities returned to callers are therefore no longer tracked, and later
 * changes to them only reach the database through a method that writes them. Lookups yield null
 * for a missing row, while methods that change a row by id expect that row to exist.
 * SuperFaresService keeps whole requests as JSON text and takes booking ids as strings that it
 * parses as ints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CoreDbUtility;
using CoreDbUtility.CRMAPIModel;
using CoreDbUtility.ValsarioModel;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ServiceUtility.BookingServices.BRBService;
using ServiceUtility.DTO;
using ServiceUtility.IServices;
using ServiceUtility.IServices.Superpnr;

namespace ServiceUtility.Services
{
    public class DummyTicketService : IDummyTicketService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public DummyTicketService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public async Task<DummyTicket> Get(string uniqueId)
        {
            using var db = _dbFactory.CreateDbContext();
            // Returns null when no ticket has this UniqueId.
            return await db.DummyTickets.FirstOrDefaultAsync(x => x.UniqueId == uniqueId);
        }

        public async Task AddDummyTicketNote(DummyTicketNotes note)
        {
            using var db = _dbFactory.CreateDbContext();
            db.DummyTicketNotes.Add(note);
            await db.SaveChangesAsync();
        }

        public async Task PaymentSuccess(int ticketId, string paymentReference)
        {
            using var db = _dbFactory.CreateDbContext();
            // A missing id makes FindAsync return null, and the next assignment then throws, so
            // callers must pass an existing ticket id.
            var ticket = await db.DummyTickets.FindAsync(ticketId);
            // The enum name is stored as text, here "Confirmed".
            ticket.PaymentStatus = PaymentStatus.Confirmed.ToString();
            ticket.PaymentReference = paymentReference;
            await db.SaveChangesAsync();
        }

        public async Task UpdateProcessComplete(DummyTicket ticket)
        {
            using var db = _dbFactory.CreateDbContext();
            // The row is reloaded by ticket.Id, so only ProcessCompleted is written. Other changes
            // made to the passed-in object are not saved.
            var stored = await db.DummyTickets.FindAsync(ticket.Id);
            stored.ProcessCompleted = true;
            await db.SaveChangesAsync();
        }

        public async Task UpdatePNR(int ticketId, string pnr)
        {
            using var db = _dbFactory.CreateDbContext();
            var ticket = await db.DummyTickets.FindAsync(ticketId);
            ticket.Pnr = pnr;
            await db.SaveChangesAsync();
        }

        public async Task Add(DummyTicket ticket)
        {
            using var db = _dbFactory.CreateDbContext();
            db.DummyTickets.Add(ticket);
            await db.SaveChangesAsync();
        }

        public void AddTravellers(List<DummyTraveller> travellers)
        {
            using var db = _dbFactory.CreateDbContext();
            // The whole list is inserted with one SaveChanges; an empty list writes nothing.
            db.DummyTravellers.AddRange(travellers);
            db.SaveChanges();
        }
    }

    public class HolidayInquiryService : IHolidayInquiryService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public HolidayInquiryService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public async Task Add(HolidayInquiry inquiry)
        {
            using var db = _dbFactory.CreateDbContext();
            db.HolidayInquiries.Add(inquiry);
            await db.SaveChangesAsync();
        }
    }

    public class ProcessedBookingService : IProcessedBookingService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public ProcessedBookingService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public ProcessedBooking Get(string bookingReference)
        {
            using var db = _dbFactory.CreateDbContext();
            // There is no ordering, so when several rows share the reference, the first one the
            // database returns wins.
            return db.ProcessedBookings.FirstOrDefault(x => x.BookingReference == bookingReference);
        }

        public void Update(ProcessedBooking record)
        {
            using var db = _dbFactory.CreateDbContext();
            // Update tracks the detached record with all its properties modified, so a record read
            // through Get can be passed back after editing. A record whose generated key is unset
            // is inserted instead.
            db.ProcessedBookings.Update(record);
            db.SaveChanges();
        }

        public void Add(ProcessedBooking record)
        {
            using var db = _dbFactory.CreateDbContext();
            db.ProcessedBookings.Add(record);
            db.SaveChanges();
        }
    }

    public class ValsaRioService : IValsaRioService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public ValsaRioService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public BookingPayment GetBookingPaymentByTransactionID(string transactionId)
        {
            using var db = _dbFactory.CreateDbContext();
            var booking = db.Bookings.FirstOrDefault(x => x.TransactionId == transactionId);
            // Only VerifyFlightResponse is copied into the BookingPayment.
            return booking == null ? null : new BookingPayment { VerifyFlightResponse = booking.VerifyFlightResponse };
        }

        public void UpdateChargedSuppliers(int bookingId, string supplier)
        {
            using var db = _dbFactory.CreateDbContext();
            // Find returns null for an unknown id, and the assignment then throws, so the booking
            // must exist.
            db.Bookings.Find(bookingId).ChargedSupplier = supplier;
            db.SaveChanges();
        }

        public void SaveBookingReport(long bookingId, byte[] report)
        {
            using var db = _dbFactory.CreateDbContext();
            // The unchecked cast wraps ids above int.MaxValue, so 2147483648 becomes -2147483648,
            // and Find then returns null for it.
            db.Bookings.Find((int)bookingId).Report = report;
            db.SaveChanges();
        }
    }

    public class SuperFaresService : ISuperFaresService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public SuperFaresService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public void SaveBookingReport(long transactionId, byte[] report)
        {
            using var db = _dbFactory.CreateDbContext();
            db.RoundTripTransactions.Find(transactionId).Report = report;
            db.SaveChanges();
        }

        public List<DomesticPaymentTransaction> UpdateDomesticPaymentStatus(string transactionId)
        {
            using var db = _dbFactory.CreateDbContext();
            // The rows are ordered by Id so the returned list follows key order. An unknown
            // transactionId gives an empty list, and SaveChanges writes nothing.
            var transactions = db.DomesticPaymentTransactions.Where(x => x.TransactionId == transactionId).OrderBy(x => x.Id).ToList();
            // The rows are tracked by this context, so setting IsPaid here is enough for
            // SaveChanges to update each one. Repeat calls leave them paid.
            transactions.ForEach(x => x.IsPaid = true);
            db.SaveChanges();
            return transactions;
        }

        public long InsertTransaction(BookingRequest request, string pnrs, string pnrType)
        {
            using var db = _dbFactory.CreateDbContext();
            // The whole request is stored as JSON. The Id is generated by the database and is
            // readable only after SaveChanges.
            var transaction = new RoundTripTransaction { BookingRequest = JsonConvert.SerializeObject(request), Pnrs = pnrs, PnrType = pnrType };
            db.RoundTripTransactions.Add(transaction);
            db.SaveChanges();
            return transaction.Id;
        }

        public void SaveDomesticBookingHistory(BookingRequest request, string transactionId, string requestJson, string fareQuoteJson, string bookFlightJson, int portalId, bool isFareQuoteSuccess)
        {
            using var db = _dbFactory.CreateDbContext();
            // Each call adds a new row, so a repeated transactionId yields several rows.
            // UpdateDomesticPaymentStatus then marks all of them paid together.
            db.DomesticPaymentTransactions.Add(new DomesticPaymentTransaction
            {
                TransactionId = transactionId,
                BookingRequest = requestJson,
                FareQuoteResponse = fareQuoteJson,
                BookFlightResponse = bookFlightJson,
                PortalId = portalId,
                IsFareQuoteSuccess = isFareQuoteSuccess
            });
            db.SaveChanges();
        }

        public byte[] GetBookingReport(long id)
        {
            using var db = _dbFactory.CreateDbContext();
            // The null-conditional gives null both for an unknown id and for a row without a
            // report.
            return db.RoundTripTransactions.Find(id)?.Report;
        }

        public async Task<BookingRequest> GetBookingRequest(string id)
        {
            using var db = _dbFactory.CreateDbContext();
            // int.Parse throws FormatException for a non-numeric id, and a missing booking makes
            // the next line throw.
            var booking = await db.Bookings.FindAsync(int.Parse(id));
            var request = JsonConvert.DeserializeObject<BookingRequest>(booking.BookingRequest);
            // ??= fills CRMId only when it is null, so booking 57 with no stored CRMId gives "57".
            // GDSMethods later int.Parses that value to find the booking.
            request.CRMId ??= booking.Id.ToString();
            return request;
        }

        // A booking takes a payment only while it has no PNR and is not complete.
        public async Task<PaymentSubmitCheck> CheckPaymentCanBeSubmitted(string id)
        {
            using var db = _dbFactory.CreateDbContext();
            // A non-numeric id throws here, before the not-found check can answer.
            var booking = await db.Bookings.FindAsync(int.Parse(id));
            if (booking == null)
            {
                return new PaymentSubmitCheck { CanProceed = false, Message = "Booking not found" };
            }
            // Any non-empty Pnr blocks payment even when ProcessCompleted is false, and the
            // reverse also holds.
            if (!string.IsNullOrEmpty(booking.Pnr) || booking.ProcessCompleted == true)
            {
                return new PaymentSubmitCheck { CanProceed = false, Message = "Booking is already complete" };
            }
            return new PaymentSubmitCheck { CanProceed = true };
        }

        public async Task<object> FetchBookingResponse(string id)
        {
            using var db = _dbFactory.CreateDbContext();
            var booking = await db.Bookings.FindAsync(int.Parse(id));
            // Returns null when the booking is missing or has no VerifyFlightResponse; otherwise
            // it returns that JSON parsed as BookedFlightDetails.
            return booking?.VerifyFlightResponse == null ? null : JsonConvert.DeserializeObject<BookedFlightDetails>(booking.VerifyFlightResponse);
        }
    }
}

namespace ServiceUtility.BookingServices.BRBService
{
    public class BRBService : IBRBService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public BRBService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public void SaveService(object service, int bookingId)
        {
            using var db = _dbFactory.CreateDbContext();
            // A null service is stored as "BRB Service". Any other object is stored through its
            // ToString, which for a type without an override is the type name.
            db.BookingServices.Add(new BookingService { BookingId = bookingId, Service = service?.ToString() ?? "BRB Service" });
            db.SaveChanges();
        }
    }
}
