/*
 * Builds the web host. It binds the PortalSettings section into a static instance, then registers
 * controllers, a SQLite-backed CoreDbContext factory, and the booking, payment, email and supplier
 * services. It then creates the database schema if it is missing and starts serving. The order
 * matters: the static settings are assigned before any request can reach HelperFunctions, and the
 * schema exists before MapControllers and Run accept traffic.
 */
using CoreDbUtility;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ServiceUtility.BookingServices.BRBService;
using ServiceUtility.Helpers;
using ServiceUtility.IServices;
using ServiceUtility.IServices.IndigoServices;
using ServiceUtility.IServices.Superpnr;
using ServiceUtility.Kiwi;
using ServiceUtility.Payments.ConnexPay;
using ServiceUtility.Services;
using ServiceUtility.Services.PhonePe;
using ServiceUtility.TBO;
using ServiceUtility.TravelFusion;
using Stubs.Suppliers;
using Zop.GDS.Payments.PayU.IServices;

var builder = WebApplication.CreateBuilder(args);
// Assigned before Build so every later lookup through HelperFunctions sees it; a missing section
// leaves it null.
PortalSettings.Instance = builder.Configuration.GetSection("PortalSettings").Get<PortalSettings>();

builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
// A factory rather than a single context, so code can create short-lived contexts on demand, as
// the startup block below does.
builder.Services.AddDbContextFactory<CoreDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("CoreDb")));

// Scoped: one instance per HTTP request, shared by everything resolved within that request.
builder.Services.AddScoped<ICRMService, CRMService>();
builder.Services.AddScoped<IDummyTicketService, DummyTicketService>();
builder.Services.AddScoped<IHolidayInquiryService, HolidayInquiryService>();
builder.Services.AddScoped<IProcessedBookingService, ProcessedBookingService>();
builder.Services.AddScoped<IValsaRioService, ValsaRioService>();
builder.Services.AddScoped<ISuperFaresService, SuperFaresService>();
builder.Services.AddScoped<IBRBService, BRBService>();
builder.Services.AddScoped<IEmailSender, EmailSender>();
builder.Services.AddScoped<SearchLogService>();
builder.Services.AddScoped<KiwiBookingService>();
builder.Services.AddScoped<GDSMethods>();
builder.Services.AddScoped<GDSEmailFunctions>();

// Stand-ins for the outside suppliers and payment gateways (stubs/Suppliers).
builder.Services.AddScoped<ServiceUtility.AmadeusRef.IAmadeusBroker, AmadeusBroker>();
// Two interfaces named IAmadeusBroker live in different namespaces, hence the fully qualified
// names.
builder.Services.AddScoped<ServiceUtility.AmadeusUSRef.IAmadeusBroker, AmadeusUSBroker>();
builder.Services.AddScoped<ITBOBroker, TBOBroker>();
builder.Services.AddScoped<ITravelFusionBroker, TravelFusionBroker>();
builder.Services.AddScoped<IKiwiBroker, KiwiBroker>();
builder.Services.AddScoped<IndigoService, IndigoBroker>();
builder.Services.AddScoped<IConnexPaySale, ConnexPaySale>();
builder.Services.AddScoped<IPayuService, PayuService>();
builder.Services.AddScoped<IPinLabService, PinLabService>();
builder.Services.AddScoped<IPhonePeService, PhonePeService>();

var app = builder.Build();
using (var db = app.Services.GetRequiredService<IDbContextFactory<CoreDbContext>>().CreateDbContext())
{
    // Creates tables only when the database is new; an existing database is left as it is, so
    // later changes to the entity classes do not reach it.
    db.Database.EnsureCreated();
}
app.MapControllers();
app.Run();

public partial class Program { }
