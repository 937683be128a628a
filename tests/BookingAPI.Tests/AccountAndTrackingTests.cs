/*
 * Posts JSON to two booking API endpoints through the shared api fixture and checks the raw
 * response text. The Collection attribute makes these tests share one fixture with the other tests
 * of the "api" collection, which xUnit runs one at a time.
 */
using System.Threading.Tasks;
using Xunit;

namespace BookingAPI.Tests
{
    [Collection("api")]
    public class AccountAndTrackingTests
    {
        private readonly ApiFixture _api;

        public AccountAndTrackingTests(ApiFixture api) => _api = api;

        [Fact]
        public async Task Activate_account_answers_the_account_service_response()
        {
            var response = await _api.Client().PostAsync("api/Booking/activate-account", ApiFixture.Json(new { email = "ana@mail.example", password = "Secr3t!" }));

            // The text equals what the external host's AddPassword endpoint writes for this email.
            // The match is exact, so property order and casing must pass through the API
            // unchanged.
            Assert.Equal("{\"success\":true,\"message\":\"Password set for ana@mail.example.\"}", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Track_MTI_event_answers_whether_the_tracking_page_accepted_it()
        {
            var response = await _api.Client().PostAsync("api/Booking/TrackMTIEvent", ApiFixture.Json(new { name = "Ana", email = "ana@mail.example", message = "Call me" }));

            Assert.Equal("true", await response.Content.ReadAsStringAsync());
        }
    }
}
