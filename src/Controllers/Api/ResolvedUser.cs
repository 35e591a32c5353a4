/*
 * Holds a user's name, SID text and username as three plain strings.
 */
namespace ADGroupManagerWeb.Controllers.Api
{
    public class ResolvedUser
    {
        public string Name { get; set; }
        public string SidValue { get; set; }
        public string Username { get; set; }
    }
}
