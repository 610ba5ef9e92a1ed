/*
 * Declares one contract for a TM1 server: connection checks and cache clearing, metadata lookups
 * on dimensions, hierarchies, subsets and elements, cube reads, control cube setup, and writes to
 * dimensions and cubes. Most subset lookups come in pairs, one taking only a dimension and one
 * that also takes a hierarchy name. Alias parameters default to null. What is cached, and so what
 * ClearCache resets, is up to the implementing class.
 */
using System.Collections.Generic;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API
{
    public interface ITM1MetadataWrapper
    {
        #region Base Methods
        void TestConnection();
        string ServerName { get; }
        bool DoSoltaRoPollingObjectsExist();
        bool DoSoltaRoRestApiObjectsExist();
        bool UserIsDataAdmin { get; }
        bool UserIsSecurityAdmin { get; }
        void ClearCache();
        #endregion

        #region Metadata Methods
        List<string> GetHierarchies(string dimension);
        List<string> GetSubsets(string dimension);
        List<string> GetSubsets(string dimension, string hierarchy);
        List<string> GetDimensions(bool includeControlDimensions = false);
        List<IAttributeDefinition> GetElementAttributeDefinitions(string dimensionName);
        bool SubsetExists(string dimensionName, string subsetName);
        bool SubsetExists(string dimensionName, string hierarchyName, string subsetName);
        List<string> GetChildElements(string dimensionName, string parentName);
        bool ElementExists(string dimensionName, string elementName);
        /// <summary>
        /// The parent name comes before the element name, the same order GetChildElements uses.
        /// </summary>
        bool ElementExistsAsChild(string dimensionName, string parentName, string elementName);
        List<string> GetSubsetElements(string dimensionName, string subsetName, string aliasName = null);
        List<string> GetSubsetElements(string dimensionName, string hierarchyName, string subsetName, string aliasName = null);
        Axis GetSubsetAsAxisSet(string dimensionName, string subsetName, string aliasName = null);
        /// <summary>
        /// Unlike GetElementsFromMdx, the MDX expression comes first here, and the dimension name
        /// is optional and defaults to null.
        /// </summary>
        Axis GetMdxAsAxisSet(string mdxExpression, string dimensionName = null, string aliasName = null, bool expandAbove = false);
        int GetSubsetElementsCount(string dimensionName, string subsetName);
        int GetSubsetElementsCount(string dimensionName, string hierarchyName, string subsetName);
        string GetSubsetAlias(string dimensionName, string subsetName);
        string GetSubsetAlias(string dimensionName, string hierarchyName, string subsetName);
        #endregion

        #region Cube Value Methods
        /// <summary>
        /// Cube reads address one cell by the cube name plus an array of element keys, and return
        /// it as a string, bool or double.
        /// </summary>
        string GetStringValueFromCube(string cubeName, string[] elementKeys);
        bool GetBoolValueFromCube(string cubeName, string[] elementKeys);
        double GetNumericValueFromCube(string cubeName, string[] elementKeys);
        List<string> GetElementsFromMdx(string dimensionName, string mdxExpr, string aliasName = null);
        int GetElementsCountFromMdx(string dimensionName, string mdxExpr);
        bool IsMemberLabel(object viewValue);
        bool IsStringValue(object viewValue);
        bool IsNumericValue(object viewValue);
        #endregion

        #region Control Cubes Methods
        /// <summary>
        /// Returns a three-dimensional object array for the given workspace name.
        /// </summary>
        object[,,] GetQueuedJobs(string workspaceName);
        void CreateSoltaRoRestApiObjects();
        void CreateSoltaRoCubePollingObjects();
        #endregion

        #region Write Wrappers

        void SetParentElement(string dimensionName, string rollupName, string element);
        void SetChildElement(string dimensionName, string rollupName, string element);
        void DeleteElement(string dimensionName, string element);
        void DeleteChildElement(string dimensionName, string rollupName, string element);
        /// <summary>
        /// Takes the value as object and addresses the cell the same way as the cube read methods,
        /// by cube name and element keys.
        /// </summary>
        void SetValueToCube(object value, string cubeName, string[] elementKeys, bool proportionalSpread);

        #endregion
    }
}
