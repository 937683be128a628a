using Microsoft.AspNetCore.Mvc;

namespace BookingAPI.Controllers
{
    public partial class Booking : ControllerBase
    {
    }
}
