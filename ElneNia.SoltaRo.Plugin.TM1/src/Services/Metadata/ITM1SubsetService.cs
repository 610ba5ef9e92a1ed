/*
 * Declares the same disposable member set as ITM1MetadataService: connection test, cache clearing,
 * dimension and attribute listing, subset queries and MDX element queries, returning names as
 * strings or as ElementInfo and AttributeInfo models.
 */
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Metadata;

public interface ITM1SubsetService : IDisposable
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

    /// <summary>
    /// alias defaults to null; the Info variant returns ElementInfo models for the same dimension
    /// and subset arguments.
    /// </summary>
    List<string> GetSubsetElements(string dimension, string subset, string alias = null);
    List<ElementInfo> GetSubsetElementsInfo(string dimension, string subset, string alias = null);

    #endregion

    List<string> GetElementsFromMdx(string dimension, string mdxExpr, string alias = null);
    List<ElementInfo> GetElementsInfoFromMdx(string mdxExpr, string dimension = null, string alias = null, bool expandAbove = false);
    int GetElementsCountFromMdx(string dimension, string mdxExpr);
}
