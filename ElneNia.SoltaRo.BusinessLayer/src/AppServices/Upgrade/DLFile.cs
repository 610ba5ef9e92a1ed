/*
 * Data holder for a single file, identified only by its name.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade;

public class DLFile
{
    public string Name { get; set; }
}
