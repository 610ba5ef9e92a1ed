/*
 * Serialization shape for an audit record's object section: the object's category, type, name and
 * source, old and new values, property changes and a file name.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.LogModel
{
    [ExcludeFromCodeCoverage]
    public class ObjectContextDto
    {
        public string? Category { get; set; }
        public string ObjectType { get; set; }
        public string? ObjectName { get; set; }
        public string Source { get; set; }
        public object? OldItem { get; set; }
        public object? NewItem { get; set; }
        public List<CompareProperty>? Changes { get; set; }
        public string? Filename { get; set; }
    }
}
