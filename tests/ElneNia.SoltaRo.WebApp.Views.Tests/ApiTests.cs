using ElneNia.SoltaRo.BusinessLayer.AppServices.Bootstrapper;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Device;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;
using ElneNia.SoltaRo.Client.REST.Connections;
using ElneNia.SoltaRo.Client.REST.Exceptions;
using ElneNia.SoltaRo.Client.Services;
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.WebApp.Views.Tests;

/// <summary>
/// The app's API with the add-in's REST client as caller, on an install whose native user is
/// written by the business layer's own authentication repository.
/// </summary>
public class ApiTests
{
    const string Email = "ann@example.com", Password = "Corr3ct-horse!";

    [Fact]
    public async Task NativeUserConnectsAndWrongPasswordIsRefused()
    {
        var install = WebAppStartTests.NewInstall(out var port);
        var repository = new FileRepositoryStorageService(
            new RepoPathService(new BootstrapperSettingsService(install).GetEffectiveRepositoryPath()), new NullRepositoryCacheService());
        var authentication = new AuthenticationRepositoryService(repository);
        // A fresh install reads as ActiveDirectory, whose accounts stand one per permission set.
        authentication.SetAuthenticationType(AuthenticationType.ActiveDirectory, Email);
        var user = authentication.GetAccounts().Single();
        user.PasswordHash = new PasswordHasher<IApplicationUser>().HashPassword(user, Password);
        user.PasswordExpired = false;
        authentication.SetAccount(user);

        using var process = WebAppStartTests.StartApp(install);
        try
        {
            AppServerService Client(string password)
            {
                var client = new AppServerService(NullLogger.Instance, new BearerTokenClientConnection(NullLogger.Instance,
                    new ConnectionConfiguration { Address = "127.0.0.1", PortNumber = (uint)port }));
                client.SetUserCredentials(Email, password);
                return client;
            }

            var caller = Client(Password);
            for (var i = 0; i < 60 && !process.HasExited; i++)
            {
                try { if (caller.PingApiServer()) break; }
                catch (ConnectionFailedException) { }
                await Task.Delay(1000);
            }
            Assert.True(caller.PingApiServer());

            // The app answers with the name as a JSON string, which the client keeps as it reads it.
            Assert.Contains(Email, caller.WhoAmI()?.SoltaRoUserName);
            Assert.Throws<ConnectionFailedException>(() => Client("wrong").WhoAmI());
        }
        finally
        {
            process.Kill(true);
        }
    }
}
