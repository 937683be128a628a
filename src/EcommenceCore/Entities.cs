/*
 * Two plain data shapes: an email paired with a password, and a reply holding a success flag and a
 * message.
 */
namespace EcommenceCore.Entities
{
    public class AddPasswordViewModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }

    public class UserAPIResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
