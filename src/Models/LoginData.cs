/*
 * Sign-in form model: domain, username and password are required, each with its own message.
 * UserSamAccountName and UserSIDValue are what the request notification matches against manager
 * records.
 */
using System.ComponentModel.DataAnnotations;

namespace ADGroupManagerWeb.Models
{
    public class LoginData
    {
        [Required(ErrorMessage = "Please enter domain name.")]
        [Display(Name = "Domain")]
        public string DomainName { get; set; }

        [Required(ErrorMessage = "Please enter username.")]
        [Display(Name = "Username")]
        public string UserName { get; set; }

        [Required(ErrorMessage = "Please enter password.")]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        public string UserSamAccountName { get; set; }
        public string UserSIDValue { get; set; }
        public bool UseCurrentUserAuth { get; set; }
        public bool CanUserEditDomainName { get; set; } = true;
    }
}
