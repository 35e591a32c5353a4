/*
 * Form model for a key entered in two required parts. CalledFromAdminPanel is a plain flag that is
 * not validated.
 */
using System.ComponentModel.DataAnnotations;

namespace ADGroupManagerWeb.Models
{
    public class LicenseRegisterData
    {
        public bool CalledFromAdminPanel { get; set; }

        [Required]
        [Display(Name = "First part of the key")]
        public string KeyPart1 { get; set; }

        [Required]
        [Display(Name = "Second part of the key")]
        public string KeyPart2 { get; set; }
    }
}
