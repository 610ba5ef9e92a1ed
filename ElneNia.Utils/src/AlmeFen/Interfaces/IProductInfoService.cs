/*
 * Product code, name, versions and build date, which are copied into activation requests and
 * passed to license loading.
 */
using System;

namespace AlmeFen.Client.Interfaces
{
    public interface IProductInfoService
    {
        string ProductCode { get; set; }
        string ProductName { get; set; }
        string TwoPartVersion { get; set; }
        string FourPartVersion { get; set; }
        DateTime BuildDate { get; set; }
    }
}
