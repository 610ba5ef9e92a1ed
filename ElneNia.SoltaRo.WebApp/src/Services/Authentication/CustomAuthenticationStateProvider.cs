using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;

namespace ElneNia.SoltaRo.WebApp.Services.Authentication;

/// <summary>
/// The user of the request's cookie, or else the user of the token that the logon stored in the
/// browser's local storage.
/// </summary>
public class CustomAuthenticationStateProvider : ServerAuthenticationStateProvider
{
    public const string TokenKey = "authToken";

    private readonly ILocalStorageService _localStorage;
    private readonly IAuthenticationRepositoryService _authenticationRepositoryService;
    private readonly NavigationManager _navigationManager;

    public CustomAuthenticationStateProvider(ILocalStorageService localStorage, IAuthenticationRepositoryService authenticationRepositoryService,
        NavigationManager navigationManager)
    {
        _localStorage = localStorage;
        _authenticationRepositoryService = authenticationRepositoryService;
        _navigationManager = navigationManager;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var state = await base.GetAuthenticationStateAsync();
        if (state.User.Identity?.IsAuthenticated == true)
            return state;

        try
        {
            // The logout route signs out and lands on the logon page (/login): the stored token
            // goes with it.
            if (new Uri(_navigationManager.Uri).AbsolutePath == "/login" && !_navigationManager.Uri.Contains("key="))
            {
                await _localStorage.RemoveItemAsync(TokenKey);
                return state;
            }

            var token = await _localStorage.GetItemAsync<string>(TokenKey);
            if (string.IsNullOrEmpty(token))
                return state;

            var user = new JwtSecurityTokenHandler().ValidateToken(token, _authenticationRepositoryService.GetTokenValidationParameters(), out _);
            return new AuthenticationState(user);
        }
        catch (Exception)
        {
            // No browser yet (prerendering) or a token that is expired or not ours: anonymous.
            return state;
        }
    }

    public void MarkUserAsAuthenticated(string userName)
    {
        var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName) }, "jwt"));
        NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(user)));
    }

    public void MarkUserAsLoggedOut()
    {
        NotifyAuthenticationStateChanged(Task.FromResult(new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()))));
    }
}
