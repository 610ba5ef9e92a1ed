/*
 * Signs a user in by finding the account by the e-mail entered, checking its password through the
 * identity UserManager, and turning the user's principal into a JWT that the authentication
 * repository builds and the handler serializes. Login stores the serialized token in local storage
 * under CustomAuthenticationStateProvider.TokenKey, but only when the check succeeds. Logout
 * removes that token and tells the custom state provider that the user has left. GetLoginResult
 * reads nothing from storage and writes nothing to it, so it can also be used on its own to obtain
 * a token.
 */
using System.IdentityModel.Tokens.Jwt;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Identity;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.SoltaRo.Web.Common.Models;

namespace ElneNia.SoltaRo.WebApp.Services.Authentication;

/// <summary>
/// Native logon: checks the user's password and keeps a signed token for the user in the
/// browser's local storage, where CustomAuthenticationStateProvider reads it.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly UserManager<IApplicationUser> _userManager;
    private readonly SignInManager<IApplicationUser> _signInManager;
    private readonly IAuthenticationRepositoryService _authenticationRepositoryService;
    private readonly ILocalStorageService _localStorage;
    private readonly AuthenticationStateProvider _authenticationStateProvider;

    public AuthenticationService(UserManager<IApplicationUser> userManager, SignInManager<IApplicationUser> signInManager,
        IAuthenticationRepositoryService authenticationRepositoryService, ILocalStorageService localStorage,
        AuthenticationStateProvider authenticationStateProvider)
    {
        _userManager = userManager;
        _signInManager = signInManager;
        _authenticationRepositoryService = authenticationRepositoryService;
        _localStorage = localStorage;
        _authenticationStateProvider = authenticationStateProvider;
    }

    public async Task<LoginResult> Login(LoginModel login)
    {
        var result = await GetLoginResult(login);
        // A failed login leaves any token that is already stored in place.
        if (result.Successful)
            await _localStorage.SetItemAsync(CustomAuthenticationStateProvider.TokenKey, result.Token);
        return result;
    }

    public async Task Logout()
    {
        // The stored token goes first. If the registered provider is not the custom one, the cast
        // gives null and only the storage is cleared.
        await _localStorage.RemoveItemAsync(CustomAuthenticationStateProvider.TokenKey);
        (_authenticationStateProvider as CustomAuthenticationStateProvider)?.MarkUserAsLoggedOut();
    }

    public async Task<LoginResult> GetLoginResult(LoginModel login)
    {
        // The e-mail serves as the user name. The store matches it without regard to case against
        // either the user name or the normalized user name.
        var user = await _userManager.FindByNameAsync(login.Email);
        // An unknown account and a wrong password give the same error, so the caller cannot tell
        // which one failed.
        if (user == null || !await _userManager.CheckPasswordAsync(user, login.Password))
            return new LoginResult { Successful = false, Error = "Username and password are invalid." };

        var principal = await _signInManager.CreateUserPrincipalAsync(user);
        var token = _authenticationRepositoryService.GetJwtSecurityToken(principal);
        // The principal is created only after the password check, so no token is ever issued for a
        // failed login.
        return new LoginResult { Successful = true, Token = new JwtSecurityTokenHandler().WriteToken(token) };
    }
}
