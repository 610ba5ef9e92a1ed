/*
 * Holds one changed property as its name, a spaced display name, and its before and after text.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    public class CompareProperty
    {
        public string PropertyName { get; set; }
        public string DisplayName { get; set; }
        public string Before { get; set; }
        public string After { get; set; }

        public CompareProperty()
        {
        }

        /// <summary>
        /// Capitalises the first character and puts a space before each later uppercase letter. For
        /// example, customerName becomes Customer Name and OrderID becomes Order I D.
        /// </summary>
        public CompareProperty(string name, string before, string after)
        {
            PropertyName = name;
            DisplayName = string.Empty;

            if (PropertyName != null)
            {
                foreach (var c in PropertyName)
                {
                    if (char.IsUpper(c) && DisplayName.Length > 0)
                        DisplayName += " ";

                    if (DisplayName.Length == 0)
                        DisplayName += c.ToString().ToUpper();
                    else
                        DisplayName += c;
                }
            }

            Before = before;
            After = after;
        }
    }
}
