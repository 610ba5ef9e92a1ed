namespace AlmeFen.Client.Interfaces
{
    /// <summary>
    /// Used to encrypt offline-requests to protect information and to decrypt  
    /// </summary>
    public interface IEncryptionService
    {
        /// <summary>
        /// Encrypt input using pre-installed Activation Server public key.  
        /// </summary>
        /// <param name="input"></param>
        /// <returns>If encryption needs to be signed uses activate_<crm>_private.asc to sign the input.</returns>
        string Encrypt(string input);

        /// <summary>
        /// Decrypt input using an imported almefen_<productcode>_private.asc and a configured SecretKey.  Input must have been encrypted and signed with Activation Server keys to verify source of input.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>Decrypted </returns>
        string Decrypt(string input);
    }
}
