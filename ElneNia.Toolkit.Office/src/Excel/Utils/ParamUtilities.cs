using System;

namespace ElneNia.Toolkit.Office.Excel.Utils
{
    /// <summary>
    /// Utilities for handling method parameters.
    /// </summary>
    public static class ParamUtilities
    {
        /// <summary>
        /// Accepts a string that is either a connection string (with a type and cube
        /// reference separated by ':') or just the cube name.
        /// </summary>
        /// <param name="argCubeName"></param>
        /// <returns></returns>
        public static string GetCubeNameOnly(string argCubeName)
        {
            // Only the text after the first ':' is kept, so "type:cube" gives "cube" and "a:b:c"
            // gives "b:c". A null argument throws.
            return argCubeName.Contains(":")
                       ? argCubeName.Substring(argCubeName.IndexOf(":", StringComparison.Ordinal) + 1)
                       : argCubeName;
        }
    }
}
