/*
 * View model for the license pages, filled by LicenseConfiguration.Load; the Display names serve
 * as field labels.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

namespace WebAdmin.License.Models
{
    public class LicenseModel
    {
        /// <summary>
        /// The trial and extended trial flags decide which license view the controller picks.
        /// </summary>
        public bool IsTrialLicense { get; set; }
        public bool IsExtendedTrialLicense { get; set; }
        public bool IsExpired { get; set; }
        [Display(Name = "Product")]
        public Edition Product { get; set; }
        [Display(Name = "Licensed to")]
        public string LicensedTo { get; set; }
        [Display(Name = "Licensed users")]
        public int LicensedUsers { get; set; }
        [Display(Name = "Licensed type")]
        public LicenseType LicenseType { get; set; }
        [Display(Name = "Expiration")]
        public DateTime ExpirationDate { get; set; }
        [Display(Name = "License token to autorenew")]
        public string LicenseToken { get; set; }
        /// <summary>
        /// Both day counts come from the license data reader; RemainingDays is measured against the
        /// time passed to Load.
        /// </summary>
        public int DurationInDays { get; set; }
        public int RemainingDays { get; set; }
    }
}
