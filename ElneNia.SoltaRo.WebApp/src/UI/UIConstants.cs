/*
 * Holds fixed user-facing messages for the login, password reset and legacy administrator upgrade
 * screens. Because they are const, their values are copied into any assembly that references them.
 */
namespace ElneNia.SoltaRo.WebApp.UI;

public static class UIConstants
{
    /// <summary>
    /// The message does not say whether the user name or the password was the wrong part.
    /// </summary>
    public const string LoginFailedGeneralMessage =
        "You have entered an incorrect User Name/Password combination. Please try again.";

    public const string LoginNullUserNameMessage = "A user name is required to authenticate.";

    public const string LoginNullPasswordMessage = "A password is required to authenticate.";

    /// <summary>
    /// The message is worded the same whether or not the account is valid.
    /// </summary>
    public const string ResetPasswordRequestGeneralMessage =
        "Password reset request has been received. You will receive an email with a link to reset your password if your account is valid.";

    public const string ResetPasswordDoNotMatchMessage = "New Password does not match Confirm New Password.";

    public const string ResetPasswordOperationFailedMessage =
        "The password change failed. Please check the User Name/Old Password combination and try again.";

    public const string LegacyAdminFoundMessage =
        "SoltaRo has detected a legacy administrator account which needs to be replaced with a valid licensed user’s email address. Please enter an email address to upgrade this account.";
}
