namespace ElneNia.SoltaRo.AddIn.Data.Utils
{
    /// <summary>
    /// String helpers of the add-in's data layer.
    /// </summary>
    public static class StringUtils
    {
        /// <summary>
        /// Removes every white-space character, so "Entry 1" and "Entry1" give the same key. Null stays null.
        /// </summary>
        public static string StripSpacesFromString(string value)
        {
            return value == null ? null : new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(value, c => !char.IsWhiteSpace(c))));
        }
    }
}
