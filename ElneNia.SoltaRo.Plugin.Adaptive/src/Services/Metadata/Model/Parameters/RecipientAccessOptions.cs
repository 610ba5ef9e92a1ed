/*
 * Decodes an integer selection code into a selection type and, for depth selections, the depth it
 * carries.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;

public class RecipientAccessOptions 
{
    public int SelectionType { get; set; }

    public SelectionTypeEnum GetSelectionType()
    {
        if (SelectionType == 0)
        {
            return SelectionTypeEnum.EntireHierarchy;
        }

        if (SelectionType == 1)
        {
            return SelectionTypeEnum.InputItemsOnly;
        }

        // Codes 0 and 1 are fixed types and 100 or more encode a depth, so codes 2 through 99 and
        // negative codes give None.
        if (SelectionType is >= 100)
        {
            return SelectionTypeEnum.Depth;
        }

        return SelectionTypeEnum.None;
    }

    public int GetDepth()
    {
        if (GetSelectionType() == SelectionTypeEnum.Depth)
        {
            // For example, code 103 gives depth 3; every non-depth code gives -1.
            return SelectionType - 100;
        }

        return -1;
    }
}
