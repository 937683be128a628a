/*
 * Posts holiday inquiries to the API and then reads the shared database to see what was stored.
 * Each test uses its own email, so its query matches only its own row.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace BookingAPI.Tests
{
    [Collection("api")]
    public class HolidayInquiryTests
    {
        private readonly ApiFixture _api;

        public HolidayInquiryTests(ApiFixture api) => _api = api;

        [Fact]
        public async Task Add_stores_the_inquiry()
        {
            var response = await _api.Client().PostAsync("api/HolidayInquiry", ApiFixture.Json(new { contactNo = "9812345678", travelDate = "2027-02-01", packageType = 0, email = "goa@b.example", location = "Goa" }));

            Assert.Contains("Inquiry created successfully.", await response.Content.ReadAsStringAsync());
            // packageType 0 is expected to be stored as the text "Domestic", and the date string
            // as a date whose year is 2027.
            var inquiry = _api.Db(db => db.HolidayInquiries.Single(x => x.Email == "goa@b.example"));
            Assert.Equal("Domestic", inquiry.PackageType);
            Assert.Equal(2027, inquiry.TravelDate.Year);
        }

        [Fact]
        public async Task A_malformed_travel_date_is_refused_before_anything_is_stored()
        {
            // Month 13 and day 41 make the date unparseable. The test expects a 400 and no row for
            // this email.
            var response = await _api.Client().PostAsync("api/HolidayInquiry", ApiFixture.Json(new { contactNo = "1", travelDate = "2027-13-41", packageType = 0, email = "bad@b.example" }));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.False(_api.Db(db => db.HolidayInquiries.Any(x => x.Email == "bad@b.example")));
        }
    }
}
