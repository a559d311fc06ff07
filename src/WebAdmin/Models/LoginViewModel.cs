/*
 * View models bound from the account forms, where data annotation attributes drive validation and
 * the labels shown. Password is required on login and register, and the OpenID and SAML models
 * only carry a user name.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Models
{
    public class LoginViewModel
    {
        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Remember me?")]
        public required bool RememberMe { get; set; }
    }

    public class OpenIdViewModel
    {
        [Display(Name = "User")]
        public string User { get; set; }
    }

    public class RegisterViewModel
    {
        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "Confirm password")]
        [Compare("Password", ErrorMessage = "The password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; }

        [Display(Name = "Remember me?")]
        public required bool RememberMe { get; set; }
    }

    public class SamlViewModel
    {
        [Display(Name = "User")]
        public string User { get; set; }
    }
}
