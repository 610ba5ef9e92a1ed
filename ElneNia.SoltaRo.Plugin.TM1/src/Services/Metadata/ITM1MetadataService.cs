/*
 * Declares disposable metadata access for a TM1 server: dimension names, attribute descriptions,
 * subset details and elements, and MDX-driven element lists, with subsets addressed by dimension
 * and subset name only. Callers own each instance and should dispose it when done.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Metadata;

public interface ITM1MetadataService : IDisposable
{
    void TestConnection();
    void ClearCache();

    List<string> GetDimensionNames(bool includeControlDimensions = false);
    List<AttributeInfo> GetElementAttributesForDimension(string dimensionName);

    #region Subsets

    List<string> GetSubsets(string dimensionName);
    string GetSubsetAlias(string dimension, string subset);

    int GetSubsetElementsCount(string dimension, string subset);

    bool SubsetExists(string dimension, string subset);

    List<string> GetSubsetElements(string dimension, string subset, string alias = null);
    List<ElementInfo> GetSubsetElementsInfo(string dimension, string subset, string alias = null);

    #endregion

    List<string> GetElementsFromMdx(string dimension, string mdxExpr, string alias = null);
    /// <summary>
    /// Takes the MDX expression first, with an optional dimension, which is the reverse of
    /// GetElementsFromMdx above.
    /// </summary>
    List<ElementInfo> GetElementsInfoFromMdx(string mdxExpr, string dimension = null, string alias = null, bool expandAbove = false);
    int GetElementsCountFromMdx(string dimension, string mdxExpr);
}
