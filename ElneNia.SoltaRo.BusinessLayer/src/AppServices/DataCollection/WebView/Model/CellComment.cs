/*
 * Holds one comment entry for a cell: the kind of owner that wrote it, when it was last updated,
 * and its text. All three are set by the constructor and stay writable.
 */
using System;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.WebView.Model;

public class CellComment
{
    public CellComment(OwnerTypeEnum ownerType, DateTime lastUpdated, string comment)
    {
        OwnerType = ownerType;
        LastUpdated = lastUpdated;
        Comment = comment;
    }
    public OwnerTypeEnum OwnerType { get; set; }

    public DateTime LastUpdated { get; set; }

    public string Comment { get; set; }
}
