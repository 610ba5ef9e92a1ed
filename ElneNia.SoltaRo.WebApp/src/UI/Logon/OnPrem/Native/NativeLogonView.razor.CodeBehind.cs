/*
 * Renders the credential form and runs every sign-in path from it: normal login, setting a first
 * password, voluntary and expired password changes, the emailed password reset and renaming a
 * legacy administrator account. BuildRenderTree picks fields and buttons from LogonViewType, so a
 * handler changes the screen by validating input against the identity user store, writing a status
 * into AuthErrorMessage and setting LogonViewType for the next render. AuthUser is the one bound
 * model that all fields and handlers share. A successful login or reset ends in a full reload at
 * the root.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit;
using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.WebApp.Services.Authentication;
using ElneNia.SoltaRo.Web.Common.Models;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using System.Text;
using System.Web;
using Microsoft.AspNetCore.WebUtilities;
using System.Text.Encodings.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem.Native;

public class NativeLogonView : ComponentBase
{
    /// <summary>
    /// Selects which fields and buttons BuildRenderTree emits; handlers switch screens only by
    /// assigning LogonViewType.
    /// </summary>
    public enum LogonViewTypeEnum
    {
        /// <summary>
        /// Username and a single password, with Login, the Update Password link and an optional
        /// Forgot Password link.
        /// </summary>
        Normal,
        /// <summary>
        /// Chosen when the page URI contains ResetPassword; shows the new and confirm fields and
        /// completes an emailed reset.
        /// </summary>
        ResetPassword,
        /// <summary>
        /// Shows old, new and confirm fields; used when Login finds an expired password and also
        /// when the user picks Update Password.
        /// </summary>
        PasswordExpired,
        /// <summary>
        /// Set when the account has no password hash, or right after a legacy admin rename; lets a
        /// password be set without an old one.
        /// </summary>
        FirstLogin,
        /// <summary>
        /// Only the username field is shown, so an email address can replace the legacy
        /// administrator name.
        /// </summary>
        LegacyAdminAccountFound,
    }

    [Inject]
    private IAuthenticationService _authenticationService { get; set; }
    
    [Inject]
    private AuthenticationStateProvider _authenticationStateProvider { get; set; }
    
    [Inject]
    private IAuthenticationRepositoryService _authenticationRepositoryService { get; set; }
    
    [Inject]
    private ILogger<OnPremLogonView> _logger { get; set; }
    
    [Inject]
    private IAuditService _auditService { get; set; }

    [Inject]
    private IDistributorRepositoryService _distributorService { get; set; }

    [Inject]
    private IOffice365ServiceFactory _office365ServiceFactory { get; set; }

    [Inject]
    private NavigationManager _navigationManager { get; set; }

    [Inject]
    private IUserNotifyService _notificationService { get; set; }
    
    [Inject]
    private UserManager<IApplicationUser> _userMgr { get; set; }

    [Inject]
    private SignInManager<IApplicationUser> _signInManager { get; set; }
    
    /// <summary>
    /// Decides whether the Forgot Password link renders; it is read once during initialization, so
    /// later changes to the settings are not seen by this component instance.
    /// </summary>
    public bool IsResetAvailable { get; set; }
    
    public LogonViewTypeEnum LogonViewType { get; set; }
    
    /// <summary>
    /// Holds error text and also status text such as 'Password Updated'; it renders in the div
    /// below the form, and each handler clears or overwrites it.
    /// </summary>
    public string AuthErrorMessage { get; set; }
    
    /// <summary>
    /// Single model bound to the form, UsernameField and PasswordField; handlers read the typed
    /// values from it, and a successful password change writes the new password back into Password
    /// so the Normal view is prefilled.
    /// </summary>
    public ReportWorqUser AuthUser { get; set; } = new();

    /// <summary>
    /// Name of the account that Login or UpgradeLegacyAdminAccount sent to FirstLogin;
    /// SetInitialPassword rejects any other name and clears this on success, so editing the
    /// username after the switch cannot set a password on a different account.
    /// </summary>
    private string _initialPasswordUserName;

    /// <summary>
    /// Sequence numbers are fixed per call site, not computed, so the render diff stays stable when
    /// LogonViewType changes; each helper call gets its own outer number and opens a region, which
    /// lets the helpers start their inner numbers at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikForm>(0);
        builder.AddComponentParameter(1, "Class", "logon-credentials-form");
        // The same AuthUser instance is the model for the whole component lifetime, and the
        // DataAnnotationsValidator below validates it against its data annotations.
        builder.AddComponentParameter(2, "Model", AuthUser);
        builder.AddComponentParameter(3, "FormValidation", (RenderFragment)(validation =>
        {
            validation.OpenComponent<DataAnnotationsValidator>(0);
            validation.CloseComponent();
        }));
        builder.AddComponentParameter(4, "FormItems", (RenderFragment)(items =>
        {
            items.OpenComponent<FormItem>(0);
            items.AddComponentParameter(1, "Field", "UserName");
            items.AddComponentParameter(2, "Template", (RenderFragment)(template =>
            {
                template.OpenComponent<UsernameField>(0);
                template.AddComponentParameter(1, "AuthUser", AuthUser);
                template.CloseComponent();
            }));
            items.CloseComponent();

            // Field matrix: PasswordExpired gets Old, New and Confirm; ResetPassword and
            // FirstLogin get New and Confirm; Normal gets Password; LegacyAdminAccountFound gets
            // only the username.
            if (LogonViewType == LogonViewTypeEnum.PasswordExpired)
            {
                AddPasswordItem(items, 3, "OldPassword", "Old Password", () => AuthUser.OldPassword, value => AuthUser.OldPassword = value);
            }

            if (LogonViewType == LogonViewTypeEnum.ResetPassword || LogonViewType == LogonViewTypeEnum.PasswordExpired || LogonViewType == LogonViewTypeEnum.FirstLogin)
            {
                AddPasswordItem(items, 4, "NewPassword", "New Password", () => AuthUser.NewPassword, value => AuthUser.NewPassword = value);
                AddPasswordItem(items, 5, "ConfirmNewPassword", "Confirm New Password", () => AuthUser.ConfirmNewPassword, value => AuthUser.ConfirmNewPassword = value);
            }
            else if (LogonViewType == LogonViewTypeEnum.Normal)
            {
                AddPasswordItem(items, 6, "Password", "Password", () => AuthUser.Password, value => AuthUser.Password = value);
            }
        }));
        // Only the update button in PasswordExpired, FirstLogin and LegacyAdminAccountFound and
        // the Login button are Submit buttons; Cancel, the reset update button and the link-styled
        // buttons are plain buttons.
        builder.AddComponentParameter(5, "FormButtons", (RenderFragment)(buttons =>
        {
            buttons.OpenElement(0, "div");
            buttons.AddAttribute(1, "class", "login-form-buttons");

            // SetResetPassword returns void, so this callback binds to it as a synchronous action
            // and the click does not await the reset.
            if (LogonViewType == LogonViewTypeEnum.ResetPassword)
            {
                AddButton(buttons, 2, "loginview_button_cancel", ButtonType.Button, EventCallback.Factory.Create<MouseEventArgs>(this, DoCancel), "Cancel");
                AddButton(buttons, 3, "loginview_button_updatepass", ButtonType.Button, EventCallback.Factory.Create<MouseEventArgs>(this, SetResetPassword), "Update Password");
            }
            else if (LogonViewType == LogonViewTypeEnum.PasswordExpired)
            {
                AddButton(buttons, 4, "loginview_button_cancel", ButtonType.Button, EventCallback.Factory.Create<MouseEventArgs>(this, DoCancel), "Cancel");
                AddButton(buttons, 5, "loginview_button_updatepass", ButtonType.Submit, EventCallback.Factory.Create<MouseEventArgs>(this, ChangePassword), "Update Password");
            }
            else if (LogonViewType == LogonViewTypeEnum.FirstLogin)
            {
                AddButton(buttons, 6, "loginview_button_cancel", ButtonType.Button, EventCallback.Factory.Create<MouseEventArgs>(this, DoCancel), "Cancel");
                AddButton(buttons, 7, "loginview_button_updatepass", ButtonType.Submit, EventCallback.Factory.Create<MouseEventArgs>(this, SetInitialPassword), "Update Password");
            }
            else if (LogonViewType == LogonViewTypeEnum.LegacyAdminAccountFound)
            {
                AddButton(buttons, 8, "loginview_button_updatepass", ButtonType.Submit, EventCallback.Factory.Create<MouseEventArgs>(this, UpgradeLegacyAdminAccount), "Update Username");
            }
            else
            {
                buttons.OpenElement(9, "div");
                buttons.AddAttribute(10, "class", "login-button-container");

                buttons.OpenElement(11, "div");
                buttons.AddAttribute(12, "class", "login-form-buttons");
                AddButton(buttons, 13, "loginview_button_login", ButtonType.Submit, EventCallback.Factory.Create<MouseEventArgs>(this, Login), "Login");
                buttons.CloseElement();

                buttons.OpenElement(14, "div");
                buttons.AddAttribute(15, "class", "logon-form-forgot-button");
                // This link only switches to the PasswordExpired layout, so a user can change a
                // still-valid password by giving the old one.
                AddButton(buttons, 16, "loginview_button_updatepass", ButtonType.Button, EventCallback.Factory.Create<MouseEventArgs>(this, DoUpdatePassword), "Update Password", true);
                // Shown only when the email distributor was Enabled at initialization;
                // ForgotPassword itself checks both Enabled and IsConfigured again.
                if (IsResetAvailable)
                {
                    AddButton(buttons, 17, "loginview_button_forgot", ButtonType.Button, EventCallback.Factory.Create<MouseEventArgs>(this, ForgotPassword), "Forgot Password?", true);
                }
                buttons.CloseElement();

                buttons.CloseElement();
            }

            buttons.CloseElement();
        }));
        builder.CloseComponent();

        // Rendered after the form and outside it, so the message appears in every view, including
        // the legacy admin prompt set during initialization.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "Id", "loginview_div_autherror");
        builder.AddAttribute(8, "class", "login-auth-error");
        builder.AddContent(9, AuthErrorMessage);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps one PasswordField in a FormItem inside a region; the getter runs when the template
    /// renders, and the setter is wrapped in an EventCallback on this component, so typing updates
    /// AuthUser and re-renders this view.
    /// </summary>
    private void AddPasswordItem(RenderTreeBuilder builder, int sequence, string field, string title, Func<string> getValue, Action<string> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FormItem>(0);
        builder.AddComponentParameter(1, "Field", field);
        builder.AddComponentParameter(2, "Template", (RenderFragment)(template =>
        {
            template.OpenComponent<PasswordField>(0);
            template.AddComponentParameter(1, "Title", title);
            template.AddComponentParameter(2, "Value", getValue());
            template.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            template.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one button in its own region; isLink adds both the link fill mode and the
    /// forgot-link class, and these optional parameters keep their own numbers 3 and 5 so they can
    /// be present or absent without shifting the others.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string id, ButtonType buttonType, EventCallback<MouseEventArgs> onClick, string text, bool isLink = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikButton>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "ButtonType", buttonType);
        if (isLink)
        {
            builder.AddComponentParameter(3, "FillMode", "link");
        }
        builder.AddComponentParameter(4, "OnClick", onClick);
        if (isLink)
        {
            builder.AddComponentParameter(5, "Class", "login-form-forgot-link");
        }
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Only the Enabled flag decides whether the link shows; IsConfigured is checked later in
        // ForgotPassword.
        IsResetAvailable = _distributorService.GetDistributorSettings<EmailDistributorSettings>().Enabled;
        
        // Precedence: a URI that contains ResetPassword anywhere, path or query, wins; next a
        // detected legacy admin account; otherwise Normal. The legacy check is skipped on reset
        // links.
        LogonViewType = _navigationManager.Uri.Contains("ResetPassword")
            ? LogonViewTypeEnum.ResetPassword
            : _authenticationRepositoryService.IsLegacyAdminAccountFound()
                ? LogonViewTypeEnum.LegacyAdminAccountFound
                : LogonViewTypeEnum.Normal;

        if (LogonViewType == LogonViewTypeEnum.ResetPassword)
        {
            // The reset link's query supplies username and token; only the username is kept here,
            // and SetResetPassword reads the token again from the same URI when clicked.
            var uri = new Uri(_navigationManager.Uri);
            var queryDictionary = HttpUtility.ParseQueryString(uri.Query);
            
            var username = queryDictionary["username"] ?? "";
            var token = queryDictionary["token"] ?? "";
            
            // Missing values only raise a notification; the view stays on ResetPassword, and the
            // later reset has no token to submit.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(token))
            {
                _notificationService.ShowError(new Exception("Unable to reset password. Missing token or user email address"));
            }
            AuthUser.UserName = username;
        }
        if (LogonViewType == LogonViewTypeEnum.LegacyAdminAccountFound)
        {
            // The guidance goes into the error div; UpgradeLegacyAdminAccount replaces it on
            // success or failure.
            AuthErrorMessage = "SoltaRo has detected a legacy administrator account which needs to be replaced with a valid licensed user’s email address. Please enter an email address to upgrade this account.";
        }

        await base.OnInitializedAsync();
    }

    private void DoCancel()
    {
        // Returns to the Normal layout without clearing AuthUser, so the values already typed stay
        // in the model.
        LogonViewType = LogonViewTypeEnum.Normal;
    }
    
    private void DoUpdatePassword()
    {
        // Reuses the expired-password layout; ChangePassword then verifies the old password before
        // it sets the new one.
        LogonViewType = LogonViewTypeEnum.PasswordExpired;
    }

    /// <summary>
    /// Checks run in a fixed order: name present, account exists, password hash set,
    /// CanSignInAsync, password present, password valid, not expired, enabled, and only then the
    /// application authentication service; each early exit leaves a message and stays on this view.
    /// </summary>
    private async Task Login()
    {
        AuthErrorMessage = "";
        
        var msg = $"'{AuthUser.UserName}' is attempting to login.";
        _logger.LogInformation(msg);
        
        // The audit context is disposed when the method ends, so every audit entry below,
        // including those in the catch, is filed under the Login category.
        using var _ = _auditService.SetObjectContext(ObjectCategoryEnum.Login);
        _auditService.LogMessage(msg);
        
        // Only null is rejected here; an empty string reaches the user lookup and fails there as
        // not found.
        if (AuthUser.UserName == null)
        {
            _logger.LogInformation($"Login failed because a user name was not specified.");
            
            AuthErrorMessage = "A user name is required to authenticate.";
            return;
        }
        
        try
        {
            // Resets the view first so an earlier expired or first-login state does not carry into
            // this attempt unless a check below sets it again.
            LogonViewType = LogonViewTypeEnum.Normal;
            
            var usr = await _userMgr.FindByNameAsync(AuthUser.UserName);
            if (usr == null)
            {
                var infoMsg = $"Login failed for '{AuthUser.UserName}' because the user was not found.";
                _logger.LogInformation(infoMsg);
                _auditService.LogWarning(infoMsg);
                
                AuthErrorMessage = "You have entered an incorrect User Name/Password combination. Please try again.";
                return;
            }

            // An account without a password hash goes to FirstLogin before any password is read;
            // the name is stored in _initialPasswordUserName so SetInitialPassword accepts only
            // this account.
            if (string.IsNullOrEmpty(usr.PasswordHash))
            {
                var infoMsg = $"Login failed for '{AuthUser.UserName}' because the user doesn't have a password set yet.";
                _logger.LogInformation(infoMsg);
                _auditService.LogWarning(infoMsg);

                LogonViewType = LogonViewTypeEnum.FirstLogin;
                AuthErrorMessage = "Please set a password to proceed";
                _initialPasswordUserName = AuthUser.UserName;
                
               
                return;
            }
            
            // Blocked accounts get the same generic message as unknown users, while the log and
            // audit record the actual reason.
            bool canSignIn = await _signInManager.CanSignInAsync(usr);
            if (!canSignIn)
            {
                var infoMsg = $"Login failed for '{AuthUser.UserName}' because the account is blocked.";
                _logger.LogInformation(infoMsg);
                _auditService.LogWarning(infoMsg);
                
                AuthErrorMessage = "You have entered an incorrect User Name/Password combination. Please try again.";
                return;
            }
            
            if (AuthUser.Password == null)
            {
                _logger.LogInformation($"Login failed for '{AuthUser.UserName}' because no password was specified.");
                
                AuthErrorMessage = "A password is required to authenticate.";
                return;
            }
            
            // lockoutOnFailure is true, so each wrong password counts toward lockout, and a
            // locked-out account reports IsLockedOut even when the password is correct.
            var result = await _signInManager.CheckPasswordSignInAsync(usr, AuthUser.Password, true);
            if (result != SignInResult.Success)
            {
                if (result.IsLockedOut)
                {
                    var infoMsg = $"Login failed for '{AuthUser.UserName}' due to lockout.";
                    _logger.LogInformation(infoMsg);
                    _auditService.LogWarning(infoMsg);
                    AuthErrorMessage =  $"Login failed for '{AuthUser.UserName}' due to lockout.";
                    return;
                }
                else
                {
                    var infoMsg = $"Login failed for '{AuthUser.UserName}' due to an invalid password.";
                    _logger.LogInformation(infoMsg);
                    _auditService.LogWarning(infoMsg);
                    AuthErrorMessage = "You have entered an incorrect User Name/Password combination. Please try again.";
                    return;
                }
            }
            
            // Expiry is checked only after the password proved correct; switching to
            // PasswordExpired lets the user submit old and new passwords through ChangePassword.
            if (usr.PasswordExpired)
            {
                LogonViewType = LogonViewTypeEnum.PasswordExpired;
                var infoMsg = $"Login failed for '{AuthUser.UserName}' because the password has expired.";
                _logger.LogInformation(infoMsg);
                _auditService.LogWarning(infoMsg);
                AuthErrorMessage = $"Login failed for '{AuthUser.UserName}' because the password has expired.";
                return;
            }
            
            // Disabled accounts are rejected only after the password check, so the disabled
            // message is shown only to a caller who gave the right password.
            if (!usr.Enabled)
            {
                LogonViewType = LogonViewTypeEnum.Normal;
                var infoMsg = $"Login failed for '{AuthUser.UserName}' because the user is disabled.";
                _logger.LogInformation(infoMsg);
                _auditService.LogWarning(infoMsg);
                AuthErrorMessage = $"Login failed for '{AuthUser.UserName}' because the user is disabled.";
                return;
            }
            
            var cachedTokenMsg = $"'{AuthUser.UserName}' is being logged in using a cached token id.";
            _logger.LogInformation(cachedTokenMsg);
            _auditService.LogMessage(cachedTokenMsg);

            // The identity checks above only validate; the session itself comes from the
            // application authentication service, which receives the user name as Email together
            // with the plain password.
            var login = new LoginModel()
            {
                Email = AuthUser.UserName,        
                Password = AuthUser.Password                  
            };
            var loginResult = await _authenticationService.Login(login);

            // Any value other than true is turned into an exception, so the catch below reports it
            // with the generic credentials message.
            if (loginResult.Successful != true)
            {
                throw new Exception(loginResult.Error );
            }

            ((CustomAuthenticationStateProvider) _authenticationStateProvider).MarkUserAsAuthenticated(AuthUser.UserName);
            // The line above marks the user authenticated on the provider, and the cast there
            // requires it to be a CustomAuthenticationStateProvider; forceLoad then reloads the
            // whole app at the root.
            _navigationManager.NavigateTo("/", true);
        }
        catch (Exception e)
        {
            // in case we have errors opening the users context.
            _notificationService.ShowError(e);
            // Every exception, including a refused application login, shows the same credentials
            // message next to the notification.
            AuthErrorMessage = "You have entered an incorrect User Name/Password combination. Please try again.";
            
            var infoMsg = $"Login failed for '{AuthUser.UserName}' because an exception was encountered.";
            _logger.LogInformation(e, infoMsg);
            _auditService.LogError(e, infoMsg);
        }
    }
   
    /// <summary>
    /// Backs the FirstLogin view: sets a password without an old one by generating a reset token
    /// and spending it at once.
    /// </summary>
    private async Task SetInitialPassword()
    {
        try
        {
            AuthErrorMessage = "";
            _logger.LogInformation($"Setting initial password for '{AuthUser.UserName}'.");

            // Ordinal comparison, so 'Admin@x' and 'admin@x' differ; an unset field, meaning
            // FirstLogin was never entered or was already completed, also fails here.
            if (string.IsNullOrEmpty(_initialPasswordUserName) || !string.Equals(AuthUser.UserName, _initialPasswordUserName, StringComparison.Ordinal))
            {
                var infoMsg = $"Setting initial password failed for '{AuthUser.UserName}' because the user name does not match the account that requires a password.";
                _logger.LogInformation(infoMsg);
                _auditService.LogWarning(infoMsg);

                AuthErrorMessage = "The password change failed. Please check the User Name and try again.";
                return;
            }
            
            // Compared before any lookup; two null values compare equal and pass this check.
            if (AuthUser.NewPassword != AuthUser.ConfirmNewPassword)
            {
                _logger.LogInformation($"The password change for '{AuthUser.UserName}' could not be completed because the passwords don't match.");
                AuthErrorMessage = "New Password does not match Confirm New Password.";
                return;
            }
            
            var user = await _userMgr.FindByNameAsync(AuthUser.UserName);
            if (user == null)
            {
                var infoMsg = $"Change Password failed for '{AuthUser.UserName}' because the user was not found.";
                _logger.LogInformation(infoMsg);
                _auditService.LogWarning(infoMsg);
                
                AuthErrorMessage = "The password change failed. Please check the User Name/Old Password combination and try again.";
                return;
            }

            // The token is generated and used at once, so Identity's password validators still run
            // on NewPassword and report their errors in result.Errors.
            var token = await _userMgr.GeneratePasswordResetTokenAsync(user);
            var result = await _userMgr.ResetPasswordAsync(user, token, AuthUser.NewPassword);
            if (!result.Succeeded)
            {
                // The first error's description is appended to the on-screen message; the full
                // list goes into a notification below.
                AuthErrorMessage = "Password Change failed. " + result.Errors?.FirstOrDefault()?.Description;
                
                if (result.Errors.Any())
                {
                    var infoMsg = $"The password change for '{AuthUser.UserName}' could not be completed because {result.Errors.Count()} were encountered.";
                    _logger.LogInformation(infoMsg);
                    _auditService.LogWarning(infoMsg);
                    _notificationService.ShowError(new Exception($"Unable to change password: {string.Join(Environment.NewLine, result.Errors.Select(x => x.Code + ": " + x.Description))}"));
                }
                
                return;
            }
                  
            // Clears the flag that Login checks after the password, so the next login with the new
            // password is not sent back to PasswordExpired.
            user.PasswordExpired = false;
            await _userMgr.UpdateAsync(user);

            _initialPasswordUserName = null;
            // Clearing the stored name means a second submit without a new Login or upgrade fails
            // the name check.
            LogonViewType = LogonViewTypeEnum.Normal;
            AuthErrorMessage = "Password Updated";
            // Prefills Password so the Normal view can log in right away with the new password.
            AuthUser.Password = AuthUser.NewPassword;
            
            var msg = $"The password change for '{AuthUser.UserName}' completed successfully.";
            _logger.LogInformation(msg);
            _auditService.LogMessage(msg);
        }
        catch (Exception e)
        {
            var infoMsg = $"The password change for '{AuthUser.UserName}' could not be completed because an error was encountered.";
            _logger.LogInformation(e, infoMsg);
            _auditService.LogError(e, infoMsg);
            _notificationService.ShowError(e);
        }
    }
    
    /// <summary>
    /// Backs the PasswordExpired view: verifies OldPassword, then replaces it using a fresh reset
    /// token, as SetInitialPassword does.
    /// </summary>
    private async Task ChangePassword()
    {
        try
        {
            AuthErrorMessage = "";
            _logger.LogInformation($"Changing password for '{AuthUser.UserName}'.");

            
            if (AuthUser.NewPassword != AuthUser.ConfirmNewPassword)
            {
                _logger.LogInformation($"The password change for '{AuthUser.UserName}' could not be completed because the passwords don't match.");
                AuthErrorMessage = "New Password does not match Confirm New Password.";
                return;
            }
            
            var user = await _userMgr.FindByNameAsync(AuthUser.UserName);
            if (user == null)
            {
                var infoMsg = $"Change Password failed for '{AuthUser.UserName}' because the user was not found.";
                _logger.LogInformation(infoMsg);
                _auditService.LogWarning(infoMsg);
                
                AuthErrorMessage = "The password change failed. Please check the User Name/Old Password combination and try again.";
                return;
            }
            
            var password = AuthUser.OldPassword;
            // lockoutOnFailure is true here as well, so wrong old passwords count toward the
            // account's lockout.
            var loginResult = await _signInManager.CheckPasswordSignInAsync(user, password, true);

            if (!loginResult.Succeeded)
            {
                _logger.LogInformation($"The password change for '{AuthUser.UserName}' could not be completed because the old password was invalid.");
                AuthErrorMessage = "The password change failed. Please check the User Name/Old Password combination and try again.";
                return;
            }
            
            var token = await _userMgr.GeneratePasswordResetTokenAsync(user);
            var result = await _userMgr.ResetPasswordAsync(user, token, AuthUser.NewPassword);

            if (!result.Succeeded)
            {
                AuthErrorMessage = "Password Change failed. " + result.Errors?.FirstOrDefault()?.Description;
                
                if (result.Errors.Any())
                {
                    var infoMsg = $"The password change for '{AuthUser.UserName}' could not be completed because {result.Errors.Count()} were encountered.";
                    _logger.LogInformation(infoMsg);
                    _auditService.LogWarning(infoMsg);
                    _notificationService.ShowError(new Exception($"Unable to change password: {string.Join(Environment.NewLine, result.Errors.Select(x => x.Code + ": " + x.Description))}"));
                }
                
                return;
            }
                  
            // Clears the expiry flag so Login no longer routes this account to PasswordExpired.
            user.PasswordExpired = false;
            await _userMgr.UpdateAsync(user);

            LogonViewType = LogonViewTypeEnum.Normal;
            AuthErrorMessage = "Password Updated";
            AuthUser.Password = AuthUser.NewPassword;
            
            var msg = $"The password change for '{AuthUser.UserName}' completed successfully.";
            _logger.LogInformation(msg);
            _auditService.LogMessage(msg);
        }
        catch (Exception e)
        {
            var infoMsg = $"The password change for '{AuthUser.UserName}' could not be completed because an error was encountered.";
            _logger.LogInformation(e, $"The password change for '{AuthUser.UserName}' could not be completed because an error was encountered.");
            _auditService.LogError(e, infoMsg);
            _notificationService.ShowError(e);
        }
    }    
    
    /// <summary>
    /// Emails a reset link that OnInitializedAsync recognizes by its ResetPassword path and that
    /// SetResetPassword completes.
    /// </summary>
    private async Task ForgotPassword()
    {
        try
        {
            AuthErrorMessage = "";
            _logger.LogInformation($"Forgot password request for '{AuthUser.UserName}'.");

            var emailSettings = _distributorService.GetDistributorSettings<EmailDistributorSettings>();
            // Needs both Enabled and IsConfigured, while showing the link needed only Enabled.
            if (!emailSettings.Enabled || !emailSettings.IsConfigured)
            {
                _logger.LogInformation($"Forgot password request failed for '{AuthUser.UserName}' because no email distributor is configured.");
                AuthErrorMessage = $"Missing email configuration.";
                _notificationService.ShowError(new Exception($"Unable to reset password: missing email configuration."));
                return;
            }

            var usr = await _userMgr.FindByNameAsync(AuthUser.UserName);
            // Unknown users get the neutral 'request received' text instead of an error; the
            // reason goes only to the log and audit.
            if (usr == null)
            {
                var msg = $"Forgot password request failed for '{AuthUser.UserName}' because the user was not found.";
                _logger.LogInformation(msg);
                _auditService.LogWarning(msg);

                AuthErrorMessage = $"Password reset request has been received. You will receive an email with a link to reset your password if your account is valid.";
                return;
            }
            
            var token = await _userMgr.GeneratePasswordResetTokenAsync(usr);

            // The raw Identity token can hold characters that are not URL safe, so its UTF-8 bytes
            // are Base64Url encoded; SetResetPassword reverses exactly these two steps.
            var newToken = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(token));
            // The user name is escaped with EscapeDataString, for example 'a b@x' becomes
            // 'a%20b%40x'; the encoded token needs no escaping.
            var callbackUrl = $"{_navigationManager.BaseUri}/ResetPassword?username={Uri.EscapeDataString(usr.UserName ?? "")}&token={newToken}";

            var emailService = new EmailService();
            try
            {
                // The link is HTML encoded for the href attribute, so '&' in the query becomes
                // '&amp;', which the browser turns back into '&' when the link is followed.
                var emailDetail = new EmailDetails()
                {
                    Message =
                        $"{usr.Email}, <br> Please click the following link to reset your password : <br><a href='{HtmlEncoder.Default.Encode(callbackUrl)}'> Reset Password </a>.",
                    From = emailSettings.DefaultFrom,
                    Subject = $"SoltaRo: Forgot Password [{usr.UserName}]",
                    Priority = "High",
                    TO = new List<string>() {usr.Email}
                };
                await emailService.SendEmail(emailSettings, emailDetail, _logger, office365ServiceFactory: _office365ServiceFactory);

                _logger.LogInformation($"Forgot password request complete for '{AuthUser.UserName}' and sent to '{usr.Email}'.");
                AuthErrorMessage = $"Password Reset instructions sent to {usr.Email} for the '{usr.UserName}' account";
            }
            catch (InvalidOperationException e)
            {
                // Only an InvalidOperationException from sending is reported as an unusable
                // address; any other failure goes to the outer catch with the raw exception.
                _logger.LogInformation(e,$"Forgot password failed for '{AuthUser.UserName}' due to an error sending the reset email.");
                _notificationService.ShowError(new Exception($"'{usr.Email}' is not a valid email address for the '{usr.UserName}' account. Unable to reset password using email. Administrator reset required."));
            }
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, $"Forgot password failed for '{AuthUser.UserName}' due to an error.");
            _notificationService.ShowError(e);
        }
    }
    
    /// <summary>
    /// Completes a reset from the emailed link: checks that the new passwords match, decodes the
    /// token from the current URI, resets the password, sends a confirmation email and reloads at
    /// the root. It returns void, so the caller cannot await it, and its own catch handles every
    /// failure.
    /// </summary>
    public async void SetResetPassword()
    {
        _logger.LogInformation($"Reset password request for '{AuthUser.UserName}'.");
        try
        {
            if (AuthUser.NewPassword != AuthUser.ConfirmNewPassword)
            {
                _logger.LogInformation($"The password reset for '{AuthUser.UserName}' could not be completed because the passwords don't match.");
                AuthErrorMessage = "New Password does not match Confirm New Password.";
                return;
            }
            
            // Looked up by the name in AuthUser, which initialization filled from the link's
            // username parameter.
            var user = await _userMgr.FindByNameAsync(AuthUser.UserName);
            if (user == null)
            {
                var msg = $"Reset password request for '{AuthUser.UserName}' failed because the user was not found.";
                _logger.LogInformation(msg);
                _auditService.LogWarning(msg);
                
                AuthErrorMessage = $"Password Change failed.";
                _notificationService.ShowError(new Exception($"Unable to reset password. User with the user name " + 
                                                             $"'{AuthUser.UserName}' not found."));
                return;
            }

            // The token is read from the URI at click time, not stored during initialization; a
            // malformed token makes Base64UrlDecode throw, and the catch reports it.
            var uri = new Uri(_navigationManager.Uri);
            var queryDictionary = HttpUtility.ParseQueryString(uri.Query);
            
            var encodedToken = queryDictionary["token"] ?? "";
            var token = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(encodedToken));
            
            // ConfirmNewPassword equals NewPassword after the check above, so either could be
            // passed.
            var result = await _userMgr.ResetPasswordAsync(user, token, AuthUser.ConfirmNewPassword);

            if (!result.Succeeded)
            {
                AuthErrorMessage = "Password Change failed. " + result.Errors?.FirstOrDefault()?.Description;
                
                if (result.Errors.Any())
                {
                    _notificationService.ShowError(new Exception($"Unable to change password: {string.Join(Environment.NewLine, result.Errors.Select(x => x.Code + ": " + x.Description))}"));
                }
                return;
            }

            // The password is already changed when this runs, so missing email settings stop only
            // the confirmation mail and the reload, and show up as an error notification.
            var emailSettings = _distributorService.GetDistributorSettings<EmailDistributorSettings>();
            if (!emailSettings.Enabled || !emailSettings.IsConfigured)
            {
                throw new Exception($"Unable to reset password: missing email configuration.");
            }

            var emailService = new EmailService();
            var emailDetail = new EmailDetails()
            {
                Message =
                    $"{user.Email}, <br> Your password has been reset. <br><a href='{HtmlEncoder.Default.Encode(_navigationManager.BaseUri)}'> Click here to logon to SoltaRo. </a>.",
                From = emailSettings.DefaultFrom,
                Subject = $"SoltaRo: Password Reset [{user.UserName}]",
                Priority = "High",
                TO = new List<string>() { user.Email }
            };
            await emailService.SendEmail(emailSettings, emailDetail, _logger, office365ServiceFactory: _office365ServiceFactory);


            var doneMsg = $"Reset password request for '{AuthUser.UserName}' completed successfully.";
            _logger.LogInformation(doneMsg);
            _auditService.LogMessage(doneMsg);
            
            // A full reload at the root shows a fresh Normal view, because the URI no longer
            // contains ResetPassword.
            _navigationManager.NavigateTo("/", true);
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, $"Reset password request for '{AuthUser.UserName}' failed because of an error.");
            _notificationService.ShowError(e);
        }
    }

    /// <summary>
    /// Renames the legacy administrator account to an email address, then goes straight to
    /// FirstLogin so a password can be set for the renamed account.
    /// </summary>
    private void UpgradeLegacyAdminAccount()
    {
        try
        {
            if (string.IsNullOrEmpty(AuthUser.UserName))
            {
                AuthErrorMessage = "A valid email address is required to proceed.";
                _notificationService.ShowError(new Exception($"Unable to upgrade legacy admin account: invalid email address."));
                return;
            }
            
            // The only address check is a non-empty value that contains '@': 'admin' fails, 'a@b'
            // passes.
            if (!AuthUser.UserName.Contains("@"))
            {
                AuthErrorMessage = "A valid email address is required to proceed.";
                _notificationService.ShowError(new Exception($"Unable to upgrade legacy admin account: invalid email address."));
                return;
            }
            
            _logger.LogInformation($"Upgrading user name legacy admin account to '{AuthUser.UserName}'.");
            
            // Runs synchronously; anything it throws lands in the catch, which shows the exception
            // message on the page.
            _authenticationRepositoryService.UpgradeLegacyAdminAccount(AuthUser.UserName);
            
            var msg = $"Legacy admin account upgrade for '{AuthUser.UserName}' completed successfully.";
            _logger.LogInformation(msg);
            _auditService.LogMessage(msg);

            LogonViewType = LogonViewTypeEnum.FirstLogin;
            AuthErrorMessage = "Please set a password to proceed";
            // Storing the new name lets SetInitialPassword accept exactly this account and no
            // other.
            _initialPasswordUserName = AuthUser.UserName;
        }
        catch (Exception e)
        {
            // Unlike the other handlers, this one shows the exception's own message in the error
            // div.
            AuthErrorMessage = e.Message;
            var infoMsg = $"The legacy admin account upgrade for '{AuthUser.UserName}' could not be completed because an error was encountered.";
            _logger.LogInformation(e, infoMsg);
            _auditService.LogError(e,infoMsg);
            _notificationService.ShowError(e);
        }
    }
}
