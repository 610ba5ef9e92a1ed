using ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit.ScopeModel
{
    /// <summary>
    /// Audit scope describing the object an audited action touched; Category classifies it, while
    /// ObjectType and ObjectName are free text.
    /// </summary>
    public interface IObjectContext
    {
        /// <summary>
        /// Gets or sets the category.
        /// </summary>
        /// <value>
        /// The category.
        /// </value>
        ObjectCategoryEnum Category { get; set; }
        /// <summary>
        /// Gets or sets the type of the object.
        /// </summary>
        /// <value>
        /// The type of the object.
        /// </value>
        string ObjectType { get; set; }
        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        /// <value>
        /// The name of the object.
        /// </value>
        string ObjectName { get; set; }
    }
}
