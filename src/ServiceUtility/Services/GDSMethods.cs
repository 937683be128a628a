/*
 * Supports the booking flow around the GDS. It verifies flights and fetches seat maps and baggage
 * through AmadeusRef.IAmadeusBroker, writes price and merchant summaries keyed by the booking id
 * in request.CRMId, and looks up a caller's country by IP. SearchLogService stores each supplier
 * call as JSON rows, and GDSMethods exports them through it as a spreadsheet. GDSEmailFunctions
 * fills the BookingStatus.html template and mails it to the billing contact through IEmailSender.
 * Both summary methods delete the booking's earlier rows before adding one, so repeated calls
 * leave a single current row each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using CoreDbUtility;
using CoreDbUtility.CRMAPIModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using ServiceUtility.DTO;
using ServiceUtility.IServices;
using ServiceUtility.RapidOApi;
using ServiceUtility.Services.SeatMap;
using Selletia.GDS.TBO.Entities.SSR;

namespace ServiceUtility.Services
{
    public class GDSMethods
    {
        private readonly ServiceUtility.AmadeusRef.IAmadeusBroker _amadeusBroker;
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;
        private readonly SearchLogService _searchLogService;
        private readonly IConfiguration _configuration;

        public GDSMethods(ServiceUtility.AmadeusRef.IAmadeusBroker amadeusBroker, IDbContextFactory<CoreDbContext> dbFactory, SearchLogService searchLogService, IConfiguration configuration)
        {
            _amadeusBroker = amadeusBroker;
            _dbFactory = dbFactory;
            _searchLogService = searchLogService;
            _configuration = configuration;
        }

        // Verifies the contract with the GDS; trips on more than one GDS are different flights.
        public async Task<BookedFlightDetails> CheckFlightsCombination(BookingRequest request)
        {
            var response = await _amadeusBroker.VerifyFlight(request);
            // Example: trips with GdsName A, A and B give two distinct names and so true; a single
            // trip always gives false.
            response.IsDifferentFlights = request.Contract.Trips.Select(x => x.GdsName).Distinct().Count() > 1;
            return response;
        }

        public async Task<(bool, bool)> CheckFlightAvailability(BookingRequest request)
        {
            var response = await _amadeusBroker.VerifyFlight(request);
            // The tuple is (sold out, price changed), in that order.
            return (response.SoldOut, response.IsPriceChanged);
        }

        public Task<List<SeatMapData>> SeatMapDataList(BookingRequest request)
        {
            return _amadeusBroker.GetSeatMaps(request);
        }

        public Task<List<Baggage>> MealsAndBaggage(BookingRequest request)
        {
            return _amadeusBroker.GetBaggages(request);
        }

        public void SavePriceSummary(BookingRequest request)
        {
            // CRMId must be numeric, or int.Parse throws FormatException;
            // SuperFaresService.GetBookingRequest fills it from the booking id when absent.
            var bookingId = int.Parse(request.CRMId);
            using var db = _dbFactory.CreateDbContext();
            // The removal and the insert are saved by one SaveChanges, so the old summary and the
            // new one change together.
            db.PriceSummaries.RemoveRange(db.PriceSummaries.Where(x => x.BookingId == bookingId));
            db.PriceSummaries.Add(new PriceSummary
            {
                BookingId = bookingId,
                FareTotal = request.Contract.FareDetails.Sum(x => x.TotalFareAmount),
                OtherTaxesTotal = request.Contract.OtherTaxes?.Sum(x => x.Amount) ?? 0,
                ServiceFee = request.Contract.ServiceFee,
                TotalPrice = request.Contract.TotalPrice,
                Currency = request.Contract.ChargedCurrency
            });
            db.SaveChanges();
        }

        // The merchant is the gateway that charged the customer, else the supplier booked with.
        public void SaveMerchantSummary(BookingRequest request)
        {
            var bookingId = int.Parse(request.CRMId);
            using var db = _dbFactory.CreateDbContext();
            db.MerchantSummaries.RemoveRange(db.MerchantSummaries.Where(x => x.BookingId == bookingId));
            // A null GateWayType falls back to BookingSupplier; an empty but non-null GateWayType
            // is kept as it is.
            db.MerchantSummaries.Add(new MerchantSummary { BookingId = bookingId, Merchant = request.GateWayType ?? request.BookingSupplier, Amount = request.Contract.TotalPrice });
            db.SaveChanges();
        }

        public IpCountryResponse GetUserCountryByIp(string ipAddress)
        {
            try
            {
                using var client = new HttpClient();
                // The IP is escaped and appended to the GeoIpURL setting. .Result blocks the
                // calling thread until the reply arrives.
                var json = client.GetStringAsync(_configuration["GeoIpURL"] + Uri.EscapeDataString(ipAddress)).Result;
                var response = JsonConvert.DeserializeObject<IpCountryResponse>(json);
                // A reply without a country is treated like a failure. Together with the catch,
                // every lookup problem reaches the caller as null.
                return string.IsNullOrEmpty(response?.country) ? null : response;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public byte[] GetMergedSearchLogsToExcel(string searchId)
        {
            return _searchLogService.LogsToExcel(searchId);
        }
    }

    /// <summary>
    /// The supplier calls logged under the search id a supplier handed back.
    /// </summary>
    public class SearchLogService
    {
        private readonly IDbContextFactory<CoreDbContext> _dbFactory;

        public SearchLogService(IDbContextFactory<CoreDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        public void Add(string searchId, string supplier, string method, object request, object response)
        {
            using var db = _dbFactory.CreateDbContext();
            db.SearchLogs.Add(new SearchLog
            {
                SearchId = searchId,
                Supplier = supplier,
                Method = method,
                Request = JsonConvert.SerializeObject(request),
                Response = JsonConvert.SerializeObject(response),
                CreatedOn = DateTime.UtcNow
            });
            db.SaveChanges();
        }

        public List<SearchLog> Get(string searchId, string supplier = null)
        {
            using var db = _dbFactory.CreateDbContext();
            // A null supplier matches all suppliers. Ordering by Id returns the calls in key
            // order.
            return db.SearchLogs.Where(x => x.SearchId == searchId && (supplier == null || x.Supplier == supplier)).OrderBy(x => x.Id).ToList();
        }

        // An Excel 2003 XML sheet, one row a call; null when nothing is logged under the id.
        public byte[] LogsToExcel(string searchId, string supplier = null)
        {
            var logs = Get(searchId, supplier);
            if (logs.Count == 0)
            {
                return null;
            }
            // This is the SpreadsheetML namespace. Marking every cell as String keeps request and
            // response JSON from being read as numbers or dates.
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            // The local function turns each value into a Cell with a Data child inside one Row.
            XElement Row(params string[] values) => new XElement(ss + "Row", values.Select(v => new XElement(ss + "Cell", new XElement(ss + "Data", new XAttribute(ss + "Type", "String"), v))));
            var table = new XElement(ss + "Table", Row("Time", "Supplier", "Method", "Request", "Response"));
            // The "u" format writes times as yyyy-MM-dd HH:mm:ssZ, which sorts as text.
            table.Add(logs.Select(x => Row(x.CreatedOn.ToString("u"), x.Supplier, x.Method, x.Request, x.Response)));
            // The mso-application processing instruction tells Office to open the XML as a
            // spreadsheet rather than as plain XML.
            var workbook = new XDocument(new XProcessingInstruction("mso-application", "progid=\"Excel.Sheet\""),
                new XElement(ss + "Workbook", new XAttribute(XNamespace.Xmlns + "ss", ss), new XElement(ss + "Worksheet", new XAttribute(ss + "Name", "Logs"), table)));
            using var stream = new MemoryStream();
            workbook.Save(stream);
            return stream.ToArray();
        }
    }

    public class GDSEmailFunctions
    {
        private readonly IEmailSender _emailSender;
        private readonly IHostEnvironment _env;

        public GDSEmailFunctions(IEmailSender emailSender, IHostEnvironment env)
        {
            _emailSender = emailSender;
            _env = env;
        }

        // A PNR of "DUMMY" or none means the booking is still pending.
        public void SendEmailToCustomer(BookingRequest request, string pnr, string crmId, int portalId)
        {
            // The comparison with "DUMMY" is exact and case-sensitive.
            var isPending = string.IsNullOrEmpty(pnr) || pnr == "DUMMY";
            // The first passenger names the customer; an empty passenger list makes First throw.
            var passanger = request.PaymentDetail.Passangers.First();
            // Values from the request are HTML-encoded because the mail body is sent as HTML; the
            // fixed status words need no encoding.
            var body = File.ReadAllText(Path.Combine(_env.ContentRootPath, "wwwroot/EmailTemplates/BookingStatus.html"))
                .Replace("{ClientName}", WebUtility.HtmlEncode(passanger.FirstName + " " + passanger.LastName))
                .Replace("{CRMID}", WebUtility.HtmlEncode(crmId))
                .Replace("{Status}", isPending ? "pending" : "confirmed")
                .Replace("{PNR}", isPending ? "N/A" : WebUtility.HtmlEncode(pnr))
                .Replace("{Remarks}", WebUtility.HtmlEncode(request.Remarks ?? ""))
                .Replace("{appName}", ((Portals)portalId).ToString());
            var subject = isPending ? $"Booking Pending - CRMID {crmId}" : $"Booking Confirmed - PNR {pnr}";
            // The mail goes to the billing contact's email with no attachment and no cc.
            _emailSender.SendBookingMail(request.PaymentDetail.BillingDetails.ContactDetail.Email, body, null, null, portalId, subject);
        }
    }
}
