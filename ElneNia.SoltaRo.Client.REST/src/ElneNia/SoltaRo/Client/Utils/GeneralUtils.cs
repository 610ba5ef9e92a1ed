using System;
using System.IO;

namespace ElneNia.SoltaRo.Client.Utils
{
    public static class GeneralUtils
    {
        /// <summary>
        /// The folder the client library's assembly was loaded from (its code base, not a shadow copy).
        /// </summary>
        public static string GetCodeBasePath()
        {
            return Path.GetDirectoryName(new Uri(typeof(GeneralUtils).Assembly.CodeBase).LocalPath);
        }
    }
}
