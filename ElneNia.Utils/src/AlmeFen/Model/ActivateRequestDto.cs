/*
 * Payload that LicensingService fills from the caller's contact details, the machine identity and
 * the product info before online or offline activation.
 */
using System;
using System.Collections.Generic;

namespace AlmeFen.Client.Model
{
    public class ActivateRequestDto
    {
        public string LicenseKey { get; set; }
        public string MachineHash { get; set; }
        public string MachineName { get; set; }
        public string ContactName { get; set; }
        public string ContactEmail { get; set; }
        public string ContactCompany { get; set; }
        public string ContactPhone { get; set; }
        public string Version { get; set; }
        public string FullVersion { get; set; }
        /// <summary>
        /// Neither activation path in LicensingService sets this, so it is sent as 0.
        /// </summary>
        public int ExpireMonths { get; set; }
        public DateTime InstalledProductBuildDate { get; set; }
        public string InstalledProductCode { get; set; }
        /// <summary>
        /// Null when the caller passes no options dictionary; otherwise each entry becomes one
        /// name/value item.
        /// </summary>
        public List<LicenseMetasDto> Options { get; set; }
    }
}
