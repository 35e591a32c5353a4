/*
 * Carries one Usernames string and a target group distinguished name.
 */
namespace ADGroupManagerWeb.Controllers.Api
{
    public class BulkUsernameRequest
    {
        public string Usernames { get; set; }
        public string GroupDN { get; set; }
    }
}
