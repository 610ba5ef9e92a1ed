namespace ElneNia.SoltaRo.Framework.Data.Data
{
    /// <summary>
    /// A dimension member offered as a filter choice: its name and the name shown for it.
    /// </summary>
    public class SoltaRoFilterMemberDto
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
