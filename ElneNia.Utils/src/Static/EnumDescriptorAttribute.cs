using System;

namespace ElneNia.Utils.Static
{
    /// <summary>
    /// Friendly name and icon of an enum member, read by EnumUtils.GetFriendlyName and GetIcon.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDescriptorAttribute : Attribute
    {
        public string FriendlyName { get; set; }
        public string Icon { get; set; }
    }
}
