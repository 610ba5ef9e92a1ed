/*
 * Model for logon and password change, holding credentials plus old, new and confirmed passwords.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.WebApp.UI.Logon
{
    public class ReportWorqUser
    {
        [Display(Name = "UserName*:")]
        public string UserName { get; set; }
        
        [Display(Name = "Password*:")]
        public string Password { get; set; }

        public string OldPassword { get;set;}
        /// <summary>
        /// Compare sits on both new-password fields, so a mismatch reports this error against each
        /// field.
        /// </summary>
        [Compare("ConfirmNewPassword", ErrorMessage = "New password must match confirmed password")]
        public string NewPassword { get;set;}
        [Compare("NewPassword", ErrorMessage = "New password must match confirmed password")]
        public string ConfirmNewPassword { get;set;}
    }
}
