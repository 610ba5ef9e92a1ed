/*
 * Picks a file name not yet in the list by appending a number in parentheses before the extension.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElneNia.Utils.Static
{
    public static class FileNameUtil
    {
        public static string GetNextFileName(string baseName, List<string> existingNames)
        {
            if (existingNames.Contains(baseName) == false)
            {
                return baseName;
            }

            string ext = Path.GetExtension(baseName);
            baseName = Path.GetFileNameWithoutExtension(baseName);

            // Match all occurrences and return the next number
            string pattern = "^" + Regex.Escape(baseName) + @"\s*\((\d+)\)" + Regex.Escape(ext) + "$";
            Regex regex = new Regex(pattern);
            var fileNameIncrements = existingNames
                .Select(x => regex.Match(x))
                .Where(x => x.Success)
                .Select(x => int.Parse(x.Groups[1].Value))
                .ToList();

            fileNameIncrements.Sort();

            // Numbering starts at 2 and takes the lowest unused number, so gaps are filled first.
            int fileIncr = 2;
            while (fileNameIncrements.Contains(fileIncr))
            {
                fileIncr++;
            }

            return $"{baseName} ({fileIncr}){ext}";

        }
    }
}
