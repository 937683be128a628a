/*
 * Handles booking HTTP requests under api/[controller] as one part of a partial controller class.
 * The constructor takes brokers, payment services, email and persistence helpers from dependency
 * injection and keeps them in readonly fields. It also reads three decimal prices from
 * configuration for the rest of the class to use. GetAttachment turns an HTML string into A4 PDF
 * bytes through a headless browser. The two routed actions read a stored booking payment or cancel
 * a sale, each by a fixed identifier.
 */
using System.IO;
using Microsoft.AspNetCore.Mvc;
using ServiceUtility.Helpers;
using Microsoft.Extensions.Logging;
using ServiceUtility.DTO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Runtime.Serialization.Json;
using Microsoft.AspNetCore.Http;
using ServiceUtility.BookingServices.BRBService;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using ServiceUtility.AmadeusUSRef;
using ServiceUtility.AmadeusRef;
using ServiceUtility.TBO;
using ServiceUtility.Services;
using ServiceUtility.TravelFusion;
using ServiceUtility.IServices;
using ServiceUtility.Kiwi;
using CoreDbUtility.ValsarioModel;
using PuppeteerSharp;
using ServiceUtility.Services.PhonePe;
using Zop.GDS.Payments.PayU.IServices;
using ServiceUtility.Payments.ConnexPay;
using ServiceUtility.IServices.Superpnr;

namespace BookingAPI.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public partial class Booking : ControllerBase
    {
        private readonly ILogger<Booking> _logger;
        private readonly ServiceUtility.AmadeusUSRef.IAmadeusBroker _amadeusBroker;
        private readonly ServiceUtility.AmadeusRef.IAmadeusBroker _amadeusBrokerService;
        private readonly ITBOBroker _tboBroker;
        private readonly IValsaRioService _valsaRioService;
        private readonly IEmailSender _emailSender;
        private readonly ICRMService _crmService;
        private readonly IHostEnvironment _env;
        private readonly IConfiguration _config;
        private readonly ITravelFusionBroker _tfBroker;
        private readonly GDSMethods _gDSMethods;
        private readonly IProcessedBookingService _processedBookingService;
        private readonly GDSEmailFunctions _gDSEmailFunctions;
        private readonly IKiwiBroker _kiwiBroker;
        private readonly IValsaRioService _valsaRiosService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly MarkupHelpers _markup;
        private readonly decimal _markupPrice;
        private readonly decimal _dummyTicketPrice;
        private readonly decimal _brbPrice;
        private readonly IBRBService _brbService;
        private readonly IDummyTicketService _dummyTicketService;
        private readonly IConnexPaySale _connexPaySaleService;
        private readonly IPayuService _payuService;
        private readonly IPhonePeService _phonePeService;
        private readonly ServiceUtility.IServices.IndigoServices.IndigoService _indigoService;
        private readonly IPinLabService _pinLabService;
        private readonly ISuperFaresService _superFaresService;

        /// <summary>
        /// Key values for the payment vendor
        /// </summary>
        private readonly string MerchantKey = "MERCHANT_KEY_PLACEHOLDER",
            Salt = "SALT_PLACEHOLDER";

        private readonly string CipherKey = "CIPHER_KEY_PLACEHOLDER",
            WorkingKey = "WORKING_KEY_PLACEHOLDER",
            AccessCode = "ACCESS_CODE_PLACEHOLDER";
        private readonly int MerchantId = 0;

        /// <summary>
        /// Each parameter is resolved from the dependency injection container, while the
        /// MarkupHelpers instance is built here from the same configuration rather than injected.
        /// </summary>
        public Booking(ILogger<Booking> logger,
            ServiceUtility.AmadeusUSRef.IAmadeusBroker amadeusBroker,
            IValsaRioService valsaRioService,
            IEmailSender emailSender,
            IHostEnvironment env, ITBOBroker tboBroker, IHttpContextAccessor httpContextAccessor, ICRMService cRMService, ITravelFusionBroker tfBroker,
            GDSMethods gDSMethods, IProcessedBookingService processedBookingService, GDSEmailFunctions gDSEmailFunctions, IKiwiBroker kiwiBroker, IValsaRioService valsaRiosService,
            IConfiguration configuration, ServiceUtility.AmadeusRef.IAmadeusBroker amadeusBrokerService,
            IBRBService brbService, IDummyTicketService dummyTicketService, IConnexPaySale connexPaySaleService, IPayuService payuService, IPinLabService pinLabService, IPhonePeService phonePeService, ServiceUtility.IServices.IndigoServices.IndigoService indigoService, ISuperFaresService superFaresService)
        {
            _logger = logger;
            _amadeusBroker = amadeusBroker;

            _valsaRioService = valsaRioService;
            _emailSender = emailSender;
            _env = env;
            _tboBroker = tboBroker;
            _httpContextAccessor = httpContextAccessor;
            _crmService = cRMService;
            _tfBroker = tfBroker;
            _gDSMethods = gDSMethods;
            _processedBookingService = processedBookingService;
            _gDSEmailFunctions = gDSEmailFunctions;
            _kiwiBroker = kiwiBroker;
            _valsaRiosService = valsaRiosService;
            _amadeusBrokerService = amadeusBrokerService;
            _config = configuration;
            _markup = new MarkupHelpers(configuration);
            // The parse result is discarded, so a missing key or text that is not a decimal leaves
            // the field at 0. For example, a MarkupPrice of "15.75" yields 15.75m under a culture
            // that uses a dot as decimal separator, and "abc" yields 0.
            _ = decimal.TryParse(configuration.GetSection("MarkupPrice").Value, out _markupPrice);
            _ = decimal.TryParse(configuration.GetSection("DummyTicketPrice").Value, out _dummyTicketPrice);
            // The colon in the key reads BRBPurchaseServicePrice nested inside the BRBAppSettings
            // section.
            _ = decimal.TryParse(configuration.GetSection("BRBAppSettings:BRBPurchaseServicePrice").Value, out _brbPrice);
            // ASP.NET Core builds a controller for each request by default, so this line logs once
            // per handled request.
            _logger.LogInformation("Controller get called");
            _brbService = brbService;
            _dummyTicketService = dummyTicketService;
            _connexPaySaleService = connexPaySaleService;
            _payuService = payuService;
            _pinLabService = pinLabService;
            _phonePeService = phonePeService;
            _indigoService = indigoService;
            _superFaresService = superFaresService;
        }

        /// <summary>
        /// Each call launches a new headless browser from the ChromiumPath setting. The browser and
        /// its page are disposed when the method returns. The HTML is set directly as page content
        /// rather than loaded from a URL.
        /// </summary>
        async Task<byte[]> GetAttachment(string html)
        {
            Stream pdfData;
            await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                Headless = true,
                ExecutablePath = _config["ChromiumPath"],
                Args = new[] { "--no-sandbox" }
            });
            await using var page = await browser.NewPageAsync();
            // Screen media makes the PDF follow the page's screen styles instead of its print
            // styles, and PrintBackground keeps background colours and images.
            await page.EmulateMediaTypeAsync(PuppeteerSharp.Media.MediaType.Screen);
            await page.SetContentAsync(html);
            pdfData = await page.PdfStreamAsync(new PdfOptions { Format = PuppeteerSharp.Media.PaperFormat.A4, PrintBackground = true });
            // The PDF is copied into memory so the returned array stays valid after the page and
            // browser are disposed at method exit. The using block disposes the source stream
            // right after the copy.
            using var ms = new MemoryStream();
            using (pdfData) pdfData.CopyTo(ms);
            return ms.ToArray();
        }

        [HttpGet]
        [Route("GetTestBodyResponse")]
        public async Task<object> GetTestBodyResponse()
        {

            // When no payment matches, the action returns null, which ASP.NET Core sends as an
            // empty 204 response.
            var data = _valsaRioService.GetBookingPaymentByTransactionID("93f1d348e9818006647c");

            if (data != null)
            {
                // VerifyFlightResponse holds serialized JSON of the booked flight. After
                // deserializing, the booking id and PNR are replaced with fixed values.
                var res = JsonConvert.DeserializeObject<BookedFlightDetails>(data.VerifyFlightResponse);
                res.BookingId = 7879797;
                res.PNR = "4FGO6A";
                return res;
            }

            return null;
        }


        [HttpPost]
        [Route("SendTestEmail")]
        public async Task<object> SendTestEmail([FromBody] BookingRequest model)
        {
            // The posted model is not read. The action awaits the injected sale service's
            // cancellation for one fixed sale identifier and returns what it yields.
            return await _connexPaySaleService.CancelSaleByID("508af094-9eda-41dc-aabd-ba953a3fa04c");
        }
    }
}
