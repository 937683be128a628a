/*
 * Exposes one EF Core set per stored entity, so each set becomes a table whose schema is built
 * from the entity classes. The options, including the SQLite provider and connection string, come
 * in through the constructor from the factory registered at startup.
 */
using CoreDbUtility.CRMAPIModel;
using CoreDbUtility.ValsarioModel;
using Microsoft.EntityFrameworkCore;
using ServiceUtility.IServices.Superpnr;

namespace CoreDbUtility
{
    public class CoreDbContext : DbContext
    {
        /// <summary>
        /// Takes its options from the caller rather than configuring itself, so the provider is
        /// chosen by whoever builds the options.
        /// </summary>
        public CoreDbContext(DbContextOptions<CoreDbContext> options) : base(options) { }

        public DbSet<Booking> Bookings { get; set; }
        public DbSet<BookingNotes> BookingNotes { get; set; }
        public DbSet<BookingTraveller> BookingTravellers { get; set; }
        public DbSet<PaymentHistory> PaymentHistories { get; set; }
        public DbSet<PnrHistory> PnrHistories { get; set; }
        public DbSet<PriceSummary> PriceSummaries { get; set; }
        public DbSet<MerchantSummary> MerchantSummaries { get; set; }
        public DbSet<BookingService> BookingServices { get; set; }
        public DbSet<SearchLog> SearchLogs { get; set; }
        public DbSet<DummyTicket> DummyTickets { get; set; }
        public DbSet<DummyTicketNotes> DummyTicketNotes { get; set; }
        public DbSet<DummyTraveller> DummyTravellers { get; set; }
        public DbSet<HolidayInquiry> HolidayInquiries { get; set; }
        public DbSet<ProcessedBooking> ProcessedBookings { get; set; }
        public DbSet<DomesticPaymentTransaction> DomesticPaymentTransactions { get; set; }
        public DbSet<RoundTripTransaction> RoundTripTransactions { get; set; }
    }
}
