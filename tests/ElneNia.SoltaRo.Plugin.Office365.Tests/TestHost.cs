/*
 * Builds the Office 365 plugin the way its host does, and gives the tests a local SMTP server.
 * CreateServiceProvider registers a sign-in factory that always returns a token and hands that
 * container to Office365FactoryProvider. CreateDistributor then gives the new distributor its job
 * step fields, so tests call it before Distribute. SmtpStandIn listens on a free loopback port,
 * refuses the addresses it is given and records each accepted message with its envelope
 * recipients.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Office365.Plugin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace ElneNia.SoltaRo.Plugin.Office365.Tests;

/// <summary>
/// Creates the plug-in's service provider as the host does, from its factory and a service
/// provider that holds the Microsoft 365 sign-in.
/// </summary>
public static class TestHost
{
    public static IPluginServiceProvider CreateServiceProvider()
    {
        var services = new ServiceCollection().AddSingleton<IOffice365ServiceFactory, SignedIn>().BuildServiceProvider();
        return new Office365FactoryProvider().CreateServiceProvider(services, NullLogger.Instance);
    }

    /// <summary>The distributor for the settings, given the job step's fields, as PluginServiceProviderHost creates it.</summary>
    public static IDistributor CreateDistributor(IDistributorSettings settings, Dictionary<string, string> stepFields)
    {
        var distributor = CreateServiceProvider().CreateDistributor(settings, NullLogger.Instance);
        // Wraps the step fields in a property bag whose Id is the settings' DistributorID, and
        // hands it over before the distributor is returned.
        distributor.SetJobStepInfo(new PropertyStorageBag(new SavePropertyStorageBag { Id = settings.DistributorID, Settings = stepFields }));
        return distributor;
    }

    public static ISendFile File(string name, byte[] content) =>
        new SendFile { OutputFileName = name, SourceStream = new MemoryStream(content), FileType = SendFile.GetFileType(name) };

    /// <summary>A user already signed in to Microsoft 365: every token request gets a token.</summary>
    private class SignedIn : IOffice365ServiceFactory
    {
        /// <summary>
        /// The token depends only on the name: "token-" followed by the name asked for, so no login
        /// is ever needed.
        /// </summary>
        public Task<Oauth2Token> GetToken(string name) => Task.FromResult(new Oauth2Token { AccessTokenNew = "token-" + name });
        public void ClearToken(string name) { }
        public Task ProcessLoginCallback(string name, string redirectUrl, string queryString) => Task.CompletedTask;
        /// <summary>
        /// The login URL is the redirect URL unchanged, and the login callback does nothing.
        /// </summary>
        public Task<string> GetLoginURL(string redirectUrl, string name) => Task.FromResult(redirectUrl);
        public GraphAuthSettings GetOAuth2Settings() => new();
    }
}

/// <summary>
/// An SMTP server on loopback (the served SmtpServer package) that refuses the recipients it is
/// told to and keeps every message with its envelope recipients.
/// </summary>
public sealed class SmtpStandIn : MessageStore, IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly HashSet<string> _refused;
    public int Port { get; }
    public List<(MimeMessage Message, List<string> Recipients)> Received { get; } = new();

    public SmtpStandIn(params string[] refused)
    {
        // Case is ignored, so a refused address is refused in any casing.
        _refused = new HashSet<string>(refused, StringComparer.OrdinalIgnoreCase);
        // Binding port 0 lets the system pick a free loopback port. The probe is stopped so that
        // the SMTP server can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port))).Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add((IMessageStore)this);
        services.Add(new Filter(_refused));
        // Started without awaiting; it keeps running until Dispose cancels _stop.
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);
    }

    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
        // Recipients come from the SMTP transaction, not from the message headers. The lock guards
        // the list because several sessions may save at the same time.
        lock (Received) Received.Add((message, transaction.To.Select(x => x.User + "@" + x.Host).ToList()));
        return Task.FromResult(SmtpResponse.Ok);
    }

    private class Filter(HashSet<string> refused) : MailboxFilter
    {
        /// <summary>
        /// Returning false refuses only that recipient, while the other recipients of the same mail
        /// are still accepted.
        /// </summary>
        public override Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken cancellationToken) =>
            Task.FromResult(!refused.Contains(to.User + "@" + to.Host));
    }

    public void Dispose() => _stop.Cancel();
}
