/*
 * Holds product identity and version data, which are either set explicitly or read from an
 * assembly's version and file timestamp.
 */
using AlmeFen.Client.Interfaces;
using System;
using System.IO;
using System.Reflection;

namespace AlmeFen.Client.Service
{
    public class ProductInfoService : IProductInfoService
    {
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string TwoPartVersion { get; set; }
        public string FourPartVersion { get; set; }
        public DateTime BuildDate { get; set; }

        public ProductInfoService() { }

        /// <summary>
        /// This constructor does not set FourPartVersion, so it stays null and activation requests
        /// carry a null FullVersion.
        /// </summary>
        public ProductInfoService(string productCode, string productName, string twoPartVersion, DateTime buildDate)
        {
            ProductCode = productCode;
            ProductName = productName;
            TwoPartVersion = twoPartVersion;
            BuildDate = buildDate;
        }

        public ProductInfoService(Assembly licensedAssembly, string productCode, string productName)
        {
            ProductCode = productCode;
            ProductName = productName;
            TwoPartVersion = $"{licensedAssembly.GetName().Version.Major}.{licensedAssembly.GetName().Version.Minor}";
            FourPartVersion = $"{licensedAssembly.GetName().Version.Major}.{licensedAssembly.GetName().Version.Minor}.{licensedAssembly.GetName().Version.Build}.{licensedAssembly.GetName().Version.Revision}";
            // The build date is the file's last write time in local time, so copying or touching
            // the assembly file changes it.
            BuildDate = File.GetLastWriteTime(licensedAssembly.Location);
        }
    }
}
