/*
 * AdminUsers and AdminGroups are plain string arrays that stay null until assigned.
 */
namespace ADGroupManagerWeb.Models
{
    public class AdministrationSettings
    {
        public string[] AdminUsers { get; set; }
        public string[] AdminGroups { get; set; }
    }
}
