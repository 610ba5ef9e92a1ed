/*
 * Produces a machine fingerprint from two values kept in the License folder: a stored machine name
 * and a random GUID record created on first use. GetMachineHash hashes their concatenation with
 * SHA-1 into lowercase hex. UpdateMachineHash writes the current machine name only once, so later
 * renames of the host do not change the fingerprint.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Storage;
using AlmeFen.Client.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories;

public class RepositoryMachineHashService : IMachineHashService
{
    private readonly IRepositoryStorageService _repositoryStorageService;

    public RepositoryMachineHashService(IRepositoryStorageService repositoryStorageService)
    {
        _repositoryStorageService = repositoryStorageService;
    }

    public string GetMachineHash()
    {
        string record = _repositoryStorageService.GetItemAsString("License/record.dat");
        if (string.IsNullOrEmpty(record))
        {
            _repositoryStorageService.SetItem("License/record.dat", Guid.NewGuid().ToString());
            // Re-read after writing so the hash uses exactly the value storage will return on
            // later calls.
            record = _repositoryStorageService.GetItemAsString("License/record.dat");
        }

        return Hash(GetMachineName() + record);
    }

    public void UpdateMachineHash()
    {
        string record = _repositoryStorageService.GetItemAsString("License/identifier.dat");
        if (!string.IsNullOrEmpty(record))
        {
            return;
        }

        _repositoryStorageService.SetItem("License/identifier.dat", Environment.MachineName);
    }

    public string GetMachineName()
    {
        // Falls back to the live machine name when identifier.dat has not yet been written by
        // UpdateMachineHash.
        return _repositoryStorageService.GetItemAsString("License/identifier.dat") ?? Environment.MachineName;
    }

    private static string Hash(string input)
    {
        byte[] hash;
        try
        {
            hash = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(input));
        } catch (InvalidOperationException) {
            // Falls back to the CryptoServiceProvider implementation when the managed one throws
            // InvalidOperationException.
            hash = new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(input));
        }

        // Each byte becomes two lowercase hex digits (for example, 0x0A gives "0a"), so the
        // 20-byte SHA-1 digest yields a 40-character string.
        return string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
    }

}
