using System.IO;

namespace ElneNia.SoltaRo.Client.Utils
{
    public static class GeneralUtils
    {
        /// <summary>
        /// The folder that holds the client library's assembly.
        /// </summary>
        public static string GetCodeBasePath()
        {
            return Path.GetDirectoryName(typeof(GeneralUtils).Assembly.Location);
        }
    }
}
