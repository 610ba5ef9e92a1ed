/*
 * Maps a subscriptions XML node's attributes into one integer property each, with 0 paired with
 * every read. The attribute strings must match the XML exactly, and they don't always follow the
 * property names.
 */
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Users.Response;

public class AISubscriptions
{
    /// <summary>
    /// Leaves every count at 0.
    /// </summary>
    public AISubscriptions()
    {
    }

    public AISubscriptions(XmlNode node)
    {
        // This attribute name is all lowercase, unlike the property name, and must keep that exact
        // spelling.
        NoSubscriptions = node.Select("@nosubscriptions",0);
        SystemAlertsAndUpdates = node.Select("@systemAlertsAndUpdates", 0);
        // Both this attribute and the partner one spell NewsLetter with a capital L, so renaming a
        // property must not change the string.
        CustomerNewsletter = node.Select("@customerNewsLetter", 0);
        LocalEvents = node.Select("@localEvents", 0);
        EducationTraining = node.Select("@educationTraining", 0);
        CustomerWebinars = node.Select("@customerWebinars", 0);
        NewProductsAndEnhancements = node.Select("@newProductsAndEnhancements", 0);
        PartnerNewsletter = node.Select("@partnerNewsLetter", 0);
        PartnerWebinars = node.Select("@partnerWebinars", 0);
        UserGroups = node.Select("@userGroups", 0);
        Surveys = node.Select("@surveys", 0);
    }

    public int NoSubscriptions { get; set; }

    public int SystemAlertsAndUpdates { get; set; }

    public int CustomerNewsletter { get; set; }

    public int LocalEvents { get; set; }

    public int EducationTraining { get; set; }

    public int CustomerWebinars { get; set; }

    public int NewProductsAndEnhancements { get; set; }

    public int PartnerNewsletter { get; set; }

    public int PartnerWebinars { get; set; }

    public int UserGroups { get; set; }

    public int Surveys { get; set; }
}
