/*
 * Encrypts and decrypts strings with PGP password-based encryption. The machine hash, read once at
 * construction, is the password, so data only decrypts under that same hash.
 */
using DidiSoft.Pgp;
using AlmeFen.Client.Interfaces;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.License;

public class AltEncryptionService : IEncryptionService
{
	private readonly string m_Key;
	private PGPLib m_Pgp = new PGPLib();

	public AltEncryptionService(IMachineHashService machineHashService)
	{
		m_Key = machineHashService.GetMachineHash();
	}

	public string Encrypt(string input)
	{
		return m_Pgp.EncryptStringPBE(input, m_Key);
	}

	public string Decrypt(string input)
	{
		return string.IsNullOrEmpty(input) ? string.Empty : m_Pgp.DecryptStringPBE(input, m_Key);
	}
}
