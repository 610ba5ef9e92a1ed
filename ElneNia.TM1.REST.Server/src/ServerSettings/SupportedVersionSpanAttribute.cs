using System;

namespace ElneNia.TM1.REST.Server.ServerSettings
{
    /// <summary>
    /// Version strings are stored as text, with no parsing or comparison here. A null Start or End
    /// leaves that side of the span open.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class SupportedVersionSpanAttribute : Attribute
    {
        /// <summary>
        /// Start version of the version span.
        /// </summary>
        public string? Start { get; set; }

        /// <summary>
        /// End version of the version span.
        /// </summary>
        public string? End { get; set; }
    }
}
