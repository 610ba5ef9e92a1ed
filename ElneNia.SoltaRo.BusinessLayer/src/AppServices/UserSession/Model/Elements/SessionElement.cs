/*
 * Holds three names that together identify one element: dimension, hierarchy and element.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.UserSession.Model.Elements;

public class SessionElement
{
    public string DimensionName { get; set; }

    public string HierarchyName { get; set; }

    public string ElementName { get; set; }
}
