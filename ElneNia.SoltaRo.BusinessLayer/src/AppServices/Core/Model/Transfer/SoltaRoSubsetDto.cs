/*
 * Carries a subset's name, private flag and alias; nothing here enforces the name.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Transfer;

public class SoltaRoSubsetDto
{
    /*Mandatory*/
    public string Name { get; set; }

    /*Optional*/
    public bool IsPrivate { get; set; }

    /*Optional*/
    public string Alias { get; set; }
}
