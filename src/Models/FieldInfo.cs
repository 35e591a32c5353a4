/*
 * Describes a configurable field and its LDAP mapping, along with visibility, availability and
 * edit flags. It can also look up a localized label.
 */
using ADGroupManagerWeb.Helpers;
using System;
using System.ComponentModel.DataAnnotations;

namespace ADGroupManagerWeb.Models
{
    public class FieldInfo
    {
        [Key]
        public int ID { get; set; }

        public string Name { get; set; }
        public string FieldType { get; set; }
        public string DisplayName { get; set; }
        public string LdapAttributeName { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsAvailable { get; set; } = true;
        public bool IsEditable { get; set; } = true;

        /// <summary>
        /// Builds a lowercase key, so FieldType "User" with Name "Mail" gives "field.user.mail". It
        /// falls back to DisplayName when the service is null or returns null. A null FieldType or
        /// Name throws.
        /// </summary>
        public string GetTranslatedDisplayName(UITextService textService)
        {
            if (textService == null)
                return DisplayName;

            var key = $"field.{FieldType.ToLower()}.{Name.ToLower()}";
            return textService.GetText(key) ?? DisplayName;
        }
    }
}
