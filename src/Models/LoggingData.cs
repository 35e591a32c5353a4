/*
 * Audit log entry. Its time can come from DateInt ticks or from the Date string, and Type holds
 * one of the AUDIT_TYPE values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ADGroupManagerWeb.Models
{
    public class LoggingData
    {
        public int ID { get; set; }

        [Display(Name = "Manager")]
        public string ManagerName { get; set; }

        [Display(Name = "Manager username")]
        public string ManagerUsername { get; set; }

        public string Date { get; set; }
        public string Type { get; set; }

        [Display(Name = "Member")]
        public string TargetName { get; set; }

        [Display(Name = "Member username")]
        public string TargetUsername { get; set; }

        [Display(Name = "Group")]
        public string GroupName { get; set; }

        public string Details { get; set; }

        public long DateInt { get; set; }
        [NotMapped]
        public DateTime DateTimeCalc
        {
            get
            {
                if (DateInt > 0)
                {
                    return new DateTime(DateInt);
                }
                else
                {
                    if (!string.IsNullOrEmpty(Date))
                    {
                        return DateTime.Parse(Date);
                    }
                    else
                    {
                        return DateTime.MinValue;
                    }
                }
            }
        }

        /// <summary>
        /// These string values are the ones stored in Type to mark the kind of change.
        /// </summary>
        public static string AUDIT_TYPE_ADD = "Add";
        public static string AUDIT_TYPE_REMOVE = "Remove";
        public static string AUDIT_TYPE_EDIT_MEMBER = "Edit member";
        public static string AUDIT_TYPE_EDIT_GROUP = "Edit group";
    }
}
