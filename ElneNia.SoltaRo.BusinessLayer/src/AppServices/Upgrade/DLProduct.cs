/*
 * Plain data holder for a product: id, code, texts and a Versions list that starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Upgrade;

public class DLProduct
{
    public string SubTitle { get; set; }
    public int Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Note { get; set; }
    public List<DLVersion> Versions { get; set; } = [];
}
