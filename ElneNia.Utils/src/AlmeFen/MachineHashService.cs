/*
 * Derives a stable machine identifier by hashing the machine name together with a random GUID that
 * is saved to a file on first use. The file makes the value survive restarts, while the machine
 * name makes it change if the host is renamed.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AlmeFen.Client.Interfaces;
using System.IO;

namespace AlmeFen.Client.Service
{
    public class MachineHashService : IMachineHashService
    {
        private readonly string _machineHashFile;

        public MachineHashService(string machineHashFile)
        {
            _machineHashFile = machineHashFile;
        }

        public string GetMachineHash()
        {
            // Store unique ID
            if(!File.Exists(_machineHashFile))
            {
                // Written only once. Deleting the file produces a new GUID and therefore a new
                // hash.
                File.WriteAllText(_machineHashFile, Guid.NewGuid().ToString());
            }
            var guid = File.ReadAllText(_machineHashFile);

            // The file content is used exactly as read, so any added whitespace changes the hash.
            return Hash(GetMachineName() + guid);
        }

        public string GetMachineName()
        {
            return Environment.MachineName;
        }

        private static string Hash(string input)
        {
            byte[] hash;
            try
            {
                hash = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(input));
            }
            catch (InvalidOperationException)
            {
                hash = new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(input));
            }
            // Each byte becomes two lowercase hex digits, giving a 40-character string from
            // SHA-1's 20-byte hash.
            return string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
        }
    }
}
