/*
 * Tests for the native logon view and the cloud user session. The view tests render
 * NativeLogonView in a context from AppViews.CreateContext and switch authentication to Native for
 * the AppViews.Admin account. They then change inputs and click buttons found by id, and read the
 * outcome from the #loginview_div_autherror text and from the localStorage calls that bUnit's JS
 * interop records. The last test builds MultiTenantUserSession directly over an
 * IApplicationDataService whose members return a fixed list of customer users.
 */
using System.Security.Claims;
using Bunit;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Authentication.User;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Enums;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.TenantDatabase.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.WebApp.Services.Authentication;
using ElneNia.SoltaRo.WebApp.Services.Authentication.IdentitySession;
using ElneNia.SoltaRo.WebApp.UI.Logon.OnPrem.Native;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The native logon view with the app's identity over the account the wizard made.
/// </summary>
public class LogonTests
{
    /// <summary>
    /// Two passwords so a change can be told apart: a logon with Password after the change must
    /// fail.
    /// </summary>
    const string Password = "Corr3ct-horse!", NewPassword = "N3w-horse-shoe!";

    [Fact]
    public async Task WizardUser_SetsAPassword_IsRefusedAWrongOne_LogsOn_AndLogsOut()
    {
        await using var ctx = AppViews.CreateContext(out var errors);
        ctx.Services.GetRequiredService<IAuthenticationRepositoryService>().SetAuthenticationType(AuthenticationType.Native, AppViews.Admin);
        var cut = ctx.Render<NativeLogonView>();

        // The wizard's account has no password yet: the first logon sets one.
        Enter(cut, "#loginview_textbox_username input", AppViews.Admin);
        cut.Find("#loginview_button_login").Click();
        // With no password set, the login click asks for one and shows two password fields, new
        // and confirm.
        Assert.Contains("Please set a password", cut.Find("#loginview_div_autherror").TextContent);
        var fields = cut.FindAll("input[type=password]");
        fields[0].Change(Password);
        fields[1].Change(Password);
        cut.Find("#loginview_button_updatepass").Click();
        Assert.Equal("Password Updated", cut.Find("#loginview_div_autherror").TextContent);

        // Enter changes only the first password field it finds, so one wrong value is enough here.
        Enter(cut, "input[type=password]", "wrong");
        cut.Find("#loginview_button_login").Click();
        Assert.Contains("incorrect User Name/Password", cut.Find("#loginview_div_autherror").TextContent);
        // A refused logon stores no token.
        Assert.Empty(ctx.JSInterop.Invocations["localStorage.setItem"]);

        Enter(cut, "input[type=password]", Password);
        cut.Find("#loginview_button_login").Click();
        // The single setItem call's second argument is the token the logon stored.
        var token = Assert.Single(ctx.JSInterop.Invocations["localStorage.setItem"]).Arguments[1] as string;
        var navigation = ctx.Services.GetRequiredService<NavigationManager>();
        // A successful logon stays on the base URI, and the context's error list stays empty.
        Assert.Equal(navigation.BaseUri, navigation.Uri);
        Assert.Empty(errors);

        // The reloaded page reads the stored token; /logout lands on /login, which drops it.
        ctx.JSInterop.Setup<string>("localStorage.getItem", "authToken").SetResult(token);
        var state = ctx.Services.GetRequiredService<AuthenticationStateProvider>();
        Assert.Equal(AppViews.Admin, (await state.GetAuthenticationStateAsync()).User.Identity!.Name);
        navigation.NavigateTo("/login");
        // After navigating to /login the user is anonymous, and the token is removed exactly once.
        Assert.False((await state.GetAuthenticationStateAsync()).User.Identity!.IsAuthenticated);
        Assert.Single(ctx.JSInterop.Invocations["localStorage.removeItem"]);
    }

    [Fact]
    public async Task PasswordChange_NeedsTheOldPassword_AndForgotPasswordNeedsEmail()
    {
        await using var ctx = AppViews.CreateContext(out var errors);
        var authentication = ctx.Services.GetRequiredService<IAuthenticationRepositoryService>();
        authentication.SetAuthenticationType(AuthenticationType.Native, AppViews.Admin);
        var user = authentication.GetAccounts().Single();
        // ASP.NET Identity's PasswordHasher sets a known password; PasswordExpired false keeps the
        // view from asking for a new one first.
        user.PasswordHash = new Microsoft.AspNetCore.Identity.PasswordHasher<IApplicationUser>().HashPassword(user, Password);
        user.PasswordExpired = false;
        authentication.SetAccount(user);
        var distributors = ctx.Services.GetRequiredService<IDistributorRepositoryService>();
        var email = distributors.GetDistributorSettings<EmailDistributorSettings>();
        email.Enabled = true;
        // The email distributor is enabled and saved, and the forgot-password click still reports
        // missing email configuration.
        distributors.SetDistributorSettings(email);

        var cut = ctx.Render<NativeLogonView>();
        Enter(cut, "#loginview_textbox_username input", AppViews.Admin);
        cut.Find("#loginview_button_forgot").Click();
        Assert.Equal("Missing email configuration.", cut.Find("#loginview_div_autherror").TextContent);

        // The first click only opens the change form; the fields are old, new and confirm.
        cut.Find("#loginview_button_updatepass").Click();
        var fields = cut.FindAll("input[type=password]");
        fields[0].Change("wrong");
        fields[1].Change(NewPassword);
        fields[2].Change(NewPassword);
        cut.Find("#loginview_button_updatepass").Click();
        Assert.Contains("Old Password combination", cut.Find("#loginview_div_autherror").TextContent);

        // The new and confirm fields keep their values, so only the old password is corrected
        // before the second try.
        cut.FindAll("input[type=password]")[0].Change(Password);
        cut.Find("#loginview_button_updatepass").Click();
        Assert.Equal("Password Updated", cut.Find("#loginview_div_autherror").TextContent);
        var service = ctx.Services.GetRequiredService<IAuthenticationService>();
        // The service checks the change apart from the view: the old password now fails and the
        // new one works.
        Assert.False((await service.GetLoginResult(new() { Email = AppViews.Admin, Password = Password })).Successful);
        Assert.True((await service.GetLoginResult(new() { Email = AppViews.Admin, Password = NewPassword })).Successful);
    }

    [Fact]
    public async Task FiveWrongPasswords_LockTheAccount_UntilItIsUnlocked()
    {
        await using var ctx = AppViews.CreateContext(out _);
        var authentication = ctx.Services.GetRequiredService<IAuthenticationRepositoryService>();
        authentication.SetAuthenticationType(AuthenticationType.Native, AppViews.Admin);
        var user = authentication.GetAccounts().Single();
        user.PasswordHash = new Microsoft.AspNetCore.Identity.PasswordHasher<IApplicationUser>().HashPassword(user, Password);
        authentication.SetAccount(user);

        var cut = ctx.Render<NativeLogonView>();
        Enter(cut, "#loginview_textbox_username input", AppViews.Admin);
        // Five wrong tries, each entered again before the click.
        for (var i = 0; i < 5; i++)
        {
            Enter(cut, "input[type=password]", "wrong");
            cut.Find("#loginview_button_login").Click();
        }
        Enter(cut, "input[type=password]", Password);
        cut.Find("#loginview_button_login").Click();
        // The sixth try has the right password and is still refused, so the lock, not the
        // password, decides.
        Assert.Contains("due to lockout", cut.Find("#loginview_div_autherror").TextContent);

        authentication.UnlockAccount(user.Id);
        // The fields still hold the right password, so after the unlock one click logs on and
        // stores a single token.
        cut.Find("#loginview_button_login").Click();
        Assert.Single(ctx.JSInterop.Invocations["localStorage.setItem"]);
    }

    [Fact]
    public async Task CloudUser_IsSystemAdministrator_OnlyWithTheConfigurationRole()
    {
        // A customer's users as the cloud's user table holds them: one with the App role, one with Full.
        var users = new List<CustomerUserEntry>
        {
            new() { CustomerId = "c1", LastKnownTenantId = "t1", LastKnownUID = "app", RoleType = CustomerUserRoleTypesEnum.App },
            new() { CustomerId = "c1", LastKnownTenantId = "t1", LastKnownUID = "full", RoleType = CustomerUserRoleTypesEnum.Full }
        };
        // Only the three members the session calls get handlers; UpdateCustomerUser just
        // completes.
        var data = Fake<IApplicationDataService>.Create(new()
        {
            ["GetAllCustomerUsers"] = _ => Task.FromResult(users),
            ["UpdateCustomerUser"] = _ => Task.CompletedTask,
            ["GetCustomerAccount"] = _ => Task.FromResult<CustomerAccountEntry?>(new CustomerAccountEntry { CustomerId = "c1" })
        });
        // Each call builds a new session from an oid and a tenant id t1 claim, so the two users do
        // not share state.
        async Task<bool> SignIn(string uid)
        {
            var session = new MultiTenantUserSession(data, NullLogger<IUserSession>.Instance);
            await session.Initialize(new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim("oid", uid), new Claim("http://schemas.microsoft.com/identity/claims/tenantid", "t1")], "test")));
            Assert.Equal(UserTypeEnum.AccountUser, session.UserType);
            return session.IsSystemAdministrator;
        }

        // The App role is not an administrator, the Full role is.
        Assert.Equal((false, true), (await SignIn("app"), await SignIn("full")));
    }

    /// <summary>
    /// Change fires the element's change event with the value, as typing and leaving the field
    /// would.
    /// </summary>
    private static void Enter(IRenderedComponent<NativeLogonView> cut, string selector, string value) => cut.Find(selector).Change(value);
}
