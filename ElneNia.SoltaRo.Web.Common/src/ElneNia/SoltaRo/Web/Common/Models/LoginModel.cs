/*
 * Login form data with required email and password, plus a result holding a success flag, error
 * text and token.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Web.Common.Models
{
	public class LoginModel
	{
		[Required]
		public string Email { get; set; }
		[Required]
		public string Password { get; set; }
		public bool RememberMe { get; set; }
	}

	public class LoginResult
	{
		public bool Successful { get; set; }
		public string Error { get; set; }
		public string Token { get; set; }
	}
}
