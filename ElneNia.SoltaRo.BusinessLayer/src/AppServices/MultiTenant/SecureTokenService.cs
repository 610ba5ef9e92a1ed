/*
 * Fetches named secrets from a cloud key vault and caches them in a dictionary guarded by one
 * lock. A lookup first checks the cache. On a miss outside Development it fetches that single
 * secret with a default credential and stores it. In Development it instead loads every secret in
 * the vault through the Visual Studio credential and checks the cache again. A timer task
 * registered at construction calls PruneStaleCache to empty the cache outside Development, and
 * Dispose releases that registration.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.TimerTask;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.Logging;
using SecretClient = Azure.Security.KeyVault.Secrets.SecretClient;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant;

/// <summary>
///     Provides secure access to tokens and secrets from cloud key vault
/// </summary>
public class SecureTokenService : ISecureTokenService, IDisposable
{
    public static string EventServiceKey = ("EventServiceKey");
    public static string AppDatabaseConnectionString = ("AppDatabaseConnectionString");




    /// <summary>
    /// Maps secret names to their values; every read and write of it happens under _cacheLock.
    /// </summary>
    private readonly Dictionary<string, string> _tenantVaultKeys = new();
    private readonly object _cacheLock = new();
    private readonly ICloudConfiguration _cloudConfiguration;
    private readonly ILogger _logger;

    /// <summary>
    /// Registration handle kept so Dispose can release the timer task.
    /// </summary>
    private readonly TimerTaskItem _timerEntry;


    /// <summary>
    ///     Initializes a new instance of the SecureTokenService class
    /// </summary>
    /// <param name="timerTaskService">Timer task service</param>
    /// <param name="cloudConfiguration">Cloud configuration</param>
    /// <param name="logger">Logger</param>
    public SecureTokenService(
        ITimerTaskService timerTaskService,
        ICloudConfiguration cloudConfiguration,
        ILogger<ISecureTokenService> logger)
    {
        _cloudConfiguration = cloudConfiguration;
        _logger = logger;
        // Registers the prune callback under these service and setting names with 300 as its
        // numeric argument; the callback returns a completed task because pruning runs
        // synchronously.
        _timerEntry = timerTaskService.RegisterService("SecureTokenService", "KeyCachePruneInterval",
            "Clears cached secrets", 300, () =>
            {
                PruneStaleCache();
                return Task.CompletedTask;
            });
        _logger.LogConstruction(this);
    }

    private void PruneStaleCache()
    {
        _logger.LogCall(this, null, "PruneStaleCache");
        try
        {
            // In Development a prune leaves the cache untouched, so values loaded by LoadDevTokens
            // stay cached for the life of the instance.
            if (_cloudConfiguration.AspNetCoreEnvironment == "Development")
            {
                return;
            }

            lock (_cacheLock)
            {
                _tenantVaultKeys.Clear();
            }
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed, so a failure does not escape the timer callback.
            _logger.LogError(e, "Error pruning repository cache");
        }
    }

    /// <summary>
    ///     Gets a token by name from key vault
    /// </summary>
    /// <param name="tokenName">Token name</param>
    /// <returns>Token value</returns>
    /// <exception cref="Exception">Thrown if token doesn't exist</exception>
    public string GetToken(string tokenName)
    {
        // Runs GetTokenAsync to completion synchronously through AsyncHelper.
        return AsyncHelper.RunSync(() => GetTokenAsync(tokenName));
    }
    
    
    /// <summary>
    ///     Gets a token by name asynchronously from key vault
    /// </summary>
    /// <param name="tokenName">Token name</param>
    /// <returns>Task resolving to token value</returns>
    /// <exception cref="Exception">Thrown if token doesn't exist</exception>
    public async Task<string> GetTokenAsync(string tokenName)
    {
        string token;
        bool found;
        // The lock covers only the dictionary access and is released before any await, since C#
        // does not allow an await inside a lock statement.
        lock (_cacheLock)
        {
            found = _tenantVaultKeys.TryGetValue(tokenName, out token);
        }

        if (!found)
        {
            if (_cloudConfiguration.AspNetCoreEnvironment == "Development")
            {
                // Loads every vault secret into the cache, then repeats the lookup; if the name is
                // still absent, found stays false and the exception below is thrown.
                await LoadDevTokens();
                lock (_cacheLock)
                {
                    found = _tenantVaultKeys.TryGetValue(tokenName, out token);
                }
            }
            else
            { 
                // A new client and credential are built on each cache miss, with the credential's
                // Visual Studio tenant set to the configured tenant id.
                var client = new SecretClient(new Uri(_cloudConfiguration.KeyVaultEndpoint),
                    new DefaultAzureCredential(                        
                        new DefaultAzureCredentialOptions
                        {
                            VisualStudioTenantId = _cloudConfiguration.SoltaRoTenantId
                        }                         
                    ));

                // GetSecretAsync throws for a secret that does not exist, so reaching the next
                // line means a value was returned and found can be set.
                var result = await client.GetSecretAsync(tokenName);
                token = result.Value.Value;
                found = true;
                lock (_cacheLock)
                {
                    // Indexer assignment overwrites, so two concurrent misses for the same name
                    // both fetch the secret and the later write wins without error.
                    _tenantVaultKeys[tokenName] = token;
                }
            }
        }
            
        // Found can still be false here only on the Development path.
        if (!found)
        {
            throw new Exception("Missing secret '" + tokenName + "'");
        }

        return token;
    }
    

    /// <summary>
    /// Lists the properties of all secrets in the vault and fetches each value one at a time,
    /// taking the lock once per entry, so a failing fetch leaves earlier entries cached.
    /// </summary>
    private async Task LoadDevTokens()
    {
        // Only the Visual Studio sign-in is enabled, against the SoltaRo tenant.
        var devCredential = new DefaultAzureCredentialOptions
        {
            VisualStudioTenantId = _cloudConfiguration.SoltaRoTenantId,
            ExcludeEnvironmentCredential = true,
            ExcludeManagedIdentityCredential = true,
            ExcludeSharedTokenCacheCredential = true,
            ExcludeInteractiveBrowserCredential = true,
            ExcludeAzureCliCredential = true,
            ExcludeVisualStudioCredential = false,
            ExcludeVisualStudioCodeCredential = true,
            ExcludeAzurePowerShellCredential = true,
            SharedTokenCacheTenantId = _cloudConfiguration.SoltaRoTenantId
        };

        var client = new SecretClient(new Uri(_cloudConfiguration.KeyVaultEndpoint),
            new DefaultAzureCredential(devCredential));

        // Only the names from this listing are used; each value needs its own GetSecretAsync call.
        var secrets = client.GetPropertiesOfSecrets();
        foreach (var secretProps in secrets)
        {
            var secretValue = (await client.GetSecretAsync(secretProps.Name)).Value.Value;
            lock (_cacheLock)
            {
                _tenantVaultKeys[secretProps.Name] = secretValue;
            }
        }
    }


    /// <summary>
    ///     Disposes of the SecureTokenService instance
    /// </summary>
    public void Dispose()
    {
        _logger.LogDisposal(this);
        _timerEntry?.SafeDispose();
    }
}
