namespace ElneNia.SoltaRo.Framework.Data.Security
{
    /// <summary>
    /// A user of the OLAP server with its administrator levels.
    /// </summary>
    public class OLAPUserDto
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public bool IsFullAdministrator { get; set; }
        public bool IsDataAdministrator { get; set; }
        public bool IsSecurityAdministrator { get; set; }
    }
}
