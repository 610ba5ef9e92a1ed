using System;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant
{
    /// <summary>
    /// The secure token service provides access to application Key Vault access tokens.
    /// </summary>
    public interface ISecureTokenService : IDisposable
    {
        /// <summary>
        /// Returns a named Key Vault token.
        /// </summary>
        /// <param name="tokenName">The name of the secure token to return.</param>
        string GetToken(string tokenName);

        /// <summary>
        /// An async version of the GetToken() function.
        /// </summary>
        /// <param name="tokenName">The name of the secure token to return.</param>
        Task<string> GetTokenAsync(string tokenName);
    }
}
