/*
 * Exposes a POST endpoint at api/HolidayInquiry that copies an inquiry form into a HolidayInquiry
 * entity and stamps its creation time. It then hands the entity to the injected inquiry service
 * and returns a success envelope. The host environment is kept only to tell the time converter
 * whether the app runs in development.
 */
using BookingAPI.ViewModels;
using CoreDbUtility.CRMAPIModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceUtility.Entities;
using ServiceUtility.Helpers;
using ServiceUtility.IServices;
using System;
using System.Threading.Tasks;

namespace BookingAPI.Controllers
{
    /// <summary>
    /// [ApiController] makes the framework reply 400 on invalid model state before Add runs and
    /// binds the complex parameter from the request body.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class HolidayInquiryController : ControllerBase
    {
        private readonly ILogger<HolidayInquiryController> _logger;
        private readonly IHolidayInquiryService _holidayInquiryService;
        private readonly IHostEnvironment _env;
        public HolidayInquiryController(ILogger<HolidayInquiryController> logger, IHolidayInquiryService holidayInquiryService, IHostEnvironment env)
        {
            _logger = logger;
            _holidayInquiryService = holidayInquiryService;
            _env = env;
        }

        [HttpPost]
        public async Task<IActionResult> Add(InquiryViewModel model)
        {
            // PackageType is stored as its ToString text, and CreatedOn is the current UTC time
            // passed through the IST converter.
            var inquiry = new HolidayInquiry
            {
                ContactNo = model.ContactNo,
                TravelDate = model.TravelDate,
                PackageType = model.PackageType.ToString(),
                CreatedOn = DateTimeConverters.ConvertToIST(DateTime.UtcNow, _env.IsDevelopment()),
                Email = model.Email,
                Location = model.Location
            };

            // An exception from the service propagates out of the action, so the success envelope
            // is sent only after Add completes.
            await _holidayInquiryService.Add(inquiry);

            return Ok(new APIResponseEntity<object>
            {
                Success = true,
                Message = "Inquiry created successfully."
            });
        }
    }
}
