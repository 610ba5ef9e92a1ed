/*
 * Stores the host Excel version in a static field. InitVersion reads the application's Version
 * string and maps it to a HostVersion, and the Version property returns the stored value
 * afterwards. Until InitVersion runs with a non-null application, Version stays vUnknown.
 */
#region imports
using AddinExpress.MSO;
using ElneNia.Toolkit.Office.ADX;
#endregion imports

namespace ElneNia.Toolkit.Office.Excel.Utils
{
    /// <summary>
    /// Utilities for getting information from the MS Excel Add-In host environment.
    /// </summary>
    public class InfoUtils
    {
        /// <summary>
        /// Each value equals the host's major version number.
        /// </summary>
        public enum HostVersion
        {
            vUnknown = 0,
            v2000    = 9,
            v2002    = 10,
            v2003    = 11,
            v2007    = 12
        }

        private static HostVersion _excelInteropVersion = HostVersion.vUnknown;

        public static HostVersion Version
        {
            get { return _excelInteropVersion; }
        }

        public static void InitVersion(Microsoft.Office.Interop.Excel._Application ExcelInteropApplication)
        {
            // Only the first call that has an application sets the value; once it is known, later
            // calls change nothing.
            if (ExcelInteropApplication != null
                    && _excelInteropVersion == HostVersion.vUnknown)
            {
                string szVersion = ExcelInteropApplication.Version;

                // The checks are case-insensitive substring matches run in order, and a later
                // match overwrites an earlier one. "11.0" gives v2003, and a string containing
                // none of the four values leaves vUnknown.
                if (ADXCommon.IndexOfString(szVersion, "9.0") >= 0)
                {
                    _excelInteropVersion = HostVersion.v2000;
                }

                if (ADXCommon.IndexOfString(szVersion, "10.0") >= 0)
                {
                    _excelInteropVersion = HostVersion.v2002;
                }

                if (ADXCommon.IndexOfString(szVersion, "11.0") >= 0)
                {
                    _excelInteropVersion = HostVersion.v2003;
                }

                if (ADXCommon.IndexOfString(szVersion, "12.0") >= 0)
                {
                    _excelInteropVersion = HostVersion.v2007;
                }
            }
        }
    }
}
