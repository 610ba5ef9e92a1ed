/*
 * One named option value; lookups match Name exactly.
 */
namespace AlmeFen.Client.Model
{
    public class LicenseMetasDto
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
