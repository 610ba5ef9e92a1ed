/*
 * Two-way string transform. LicenseStorageService encrypts license JSON before writing it and
 * decrypts it after reading.
 */
namespace AlmeFen.Client.Interfaces
{
    public interface IEncryptionService
    {
        string Encrypt(string input);
        string Decrypt(string input);
    }
}
