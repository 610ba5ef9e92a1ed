/*
 * Reads and writes the mapping from a contribution field to a data source field in a
 * PropertyStorageBag. Each mapping is stored under a key made by putting "DIM." in front of the
 * field name.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;

namespace ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;

public static class FieldMappingLookup
{
    public static string GetMappedDataSourceField(string contributionFieldName, PropertyStorageBag storageBag)
    {
        // For field "Region" the key is "DIM.Region". The update method builds the same key, so
        // the two prefixes must change together.
        return storageBag.GetProperty("DIM." + contributionFieldName, "");
    }

    public static void UpdateMappedDataSourceField(string contributionFieldName, string mappedDataSourceField, PropertyStorageBag storageBag)
    {
        storageBag.SetProperty("DIM." + contributionFieldName, mappedDataSourceField);
    }
}
