/*
 * Passes text through unchanged in both directions, so Decrypt(Encrypt(x)) returns x and no keys
 * are needed.
 */
using DidiSoft.Pgp;
using Newtonsoft.Json;
using AlmeFen.Client.Interfaces;

namespace AlmeFen.Client.Mocks
{
    public class MockEncryptionService : IEncryptionService
    {
        public string Encrypt(string input)
        {
            return input;
        }
        public string Decrypt(string input)
        {
            return input;
        }
    }
}
