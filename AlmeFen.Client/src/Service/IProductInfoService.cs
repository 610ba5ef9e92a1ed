using System;

namespace AlmeFen.Client.Service
{
    /// <summary>
    /// The identity of the running application that a license is checked against. Each value is set
    /// by the host application.
    /// </summary>
    public interface IProductInfoService
    {
        /// <summary>
        /// Your application's product code. Used to verify validity of license for your product.
        /// 
        /// Causes automatic activation and/or failures if wrong.
        /// </summary>
        string ProductCode { get; set; }
        /// <summary>
        /// Your application's product name.
        /// </summary>
        string ProductName { get; set; }
        /// <summary>
        /// Your application's displayable version.
        /// </summary>
        string TwoPartVersion { get; set; }
        /// <summary>
        /// Your application's full 4-part version number.
        /// </summary>
        string FourPartVersion { get; set; }
        /// <summary>
        /// Your application's build date.
        /// </summary>
        DateTime BuildDate { get; set; }
    }
}
