// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V3_8
{
    /// <summary>
    /// Carries a member name with its friendly name plus two separate flags, IsValid and Exists.
    /// </summary>
    public class IntercoConsolidationNodeDto
    {
        public string MemberName { get; set; }
        public string FriendlyName { get; set; }
        public bool IsValid { get; set; }
        public bool Exists { get; set; }
    }
}
