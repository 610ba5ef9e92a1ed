/*
 * Stores a user name and a password converted to a SecureString for the connection. Only user name
 * and password login is supported: NetworkCredentials always reads null and throws
 * NotSupportedException on any assignment.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using System.Net;
using System.Security;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API
{
        public class OracleCredentials : IConnectionCredentials
        {
            public string UserName { get; set; }
            public SecureString Password { get; private set; }
            public ICredentials NetworkCredentials
            {
                get => null;
                set => throw new NotSupportedException("Integrated login/SSO is not a currently supported login method for Anaplan.");
            }


            public OracleCredentials(string userName, string password)
            {
                UserName = userName;
                SetPassword(password);
            }
            /// <summary>
            /// The password has a private setter, so this method is the only way to replace it, and
            /// the constructor also uses it.
            /// </summary>
            public void SetPassword(string password) => Password = password.ConvertToSecureString();


        }
    }
