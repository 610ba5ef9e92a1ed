/*
 * Encrypts and decrypts strings with password-based PGP, using this machine's hash from
 * MachineHashService as the passphrase. Text encrypted here needs the same hash to be decrypted.
 */
using DidiSoft.Pgp;

using AlmeFen.Client.Interfaces;

using ElneNia.Utils.Static;


namespace AlmeFen.Client.Service
{
    public class EncryptionService : IEncryptionService
    {
        private readonly string _key;

        private readonly PGPLib _pgp = new PGPLib();

        public EncryptionService(MachineHashService machineHashService)
        {
            // The hash is fetched once, at construction, and reused for every call.
            _key = machineHashService.GetMachineHash();
        }

        public string Encrypt(string input)
        {
            var encrypted = _pgp.EncryptStringPBE(input, _key);
            return encrypted;
        }

        public string Decrypt(string input)
        {
            var decrypted = _pgp.DecryptStringPBE(input, _key);
            return decrypted;
        }   
    }
}
