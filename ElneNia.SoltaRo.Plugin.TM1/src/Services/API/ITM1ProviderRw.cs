/*
 * Declares a provider contract over a TM1 server with the same members as ITM1Provider, except
 * that GetUserList is absent and StoredConnection is typed as TM1StoredConnection instead of the
 * impersonating variant. It covers element navigation by index and by name, subset and MDX
 * queries, cellset retrieval and disposal, cube reads, single-cell updates, and asynchronous
 * application folder operations.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery;
using ElneNia.TM1.REST.Server;
using ElneNia.TM1.REST.Server.Applications;
using System;
using System.IO;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API
{
    public interface ITM1ProviderRw
    {
        string ServerName { get; }
        Version ServerVersion { get; }

        TM1StoredConnection StoredConnection { get; }

        ConcurrentDictionary<string, int> CallCounter { get; }

        /// <summary>
        /// Tuples are read as a batch against one cube, and results arrive through the
        /// processedList callback rather than a return value; the settings and archive logger go
        /// with the call, and the token allows cancellation.
        /// </summary>
        void GetMultipleCubeValues(string cubeName,
               List<Tm1Tuple> tuples,
               CubeValueSettings cubeValueSettings,
               IArchiveLogger logger,
               Action<List<Tm1Tuple>> processedList, 
               CancellationToken cancellationToken);

        object GetCubeValue(string cubeName, Tm1Tuple tuple);

        Element GetElementByName(string dimension, string elementName);
        Element GetElementByName(string dimension, string hierarchy, string elementName);
        /// <summary>
        /// Each lookup here that takes a subset name also takes a preferPublic flag, as do
        /// GetSubsetElementCount, GetSubsetElements and GetSubsetInfo.
        /// </summary>
        Element GetElementByIndex(string dimension, string subset, int index, bool preferPublic);
        IAttributeDefinition GetElementAttributeDefinitions(string dimension, string attribute);
        /// <summary>
        /// Index-based navigation pairs with GetElementChildCount and GetElementParentCount for the
        /// same dimension and element; the interface does not fix whether indexes start at zero or
        /// one.
        /// </summary>
        Element GetElementChildByIndex(string dimension, string elementName, int index);
        int GetElementChildCount(string dimension, string elementName);
        int GetElementWeight(string dimension, string parentElementName, string childElementName);
        /// <summary>
        /// Takes the child before the parent, the reverse of GetElementWeight; both arguments are
        /// strings, so a swap still compiles.
        /// </summary>
        bool IsChildOfElement(string dimension, string childElementName, string parentElementName);
        Element GetElementParentByIndex(string dimension, string elementName, int index);
        int GetElementParentCount(string dimension, string elementName);
        int GetDimensionElementCount(string dimension);
        List<Element> GetDimensionElements(string dimension);
        
        int GetSubsetElementCount(string dimension, string subsetName, bool preferPublic);
        List<Element> GetSubsetElements(string dimension, string subsetName, bool preferPublic);

        List<string> GetSubsetElementNamesByMdx(string dimension, string mdx, string alias = null, bool expandAbove = false);

        Dimension GetCubeDimensionByIndex(string cube, int index);
        Dimension GetDimensionByName(string dimension);
        User ActiveSession();
        List<string> GetCubeDimensionList(string cube);

        Axis GetAxisTuplesForMdxSubset(string mdxSubsetQuery, string dimensionName, bool expandAbove = false);
        Cellset GetCellset(string cube, string query, Dictionary<string, string> subsetMunMappings);
        int GetDimensionLevelCount(string dimension);
        ISubset GetSubsetInfo(string dimension, string subset, bool preferPublic);

        #region Application Folders

        Task<List<ApplicationFolder>> GetApplicationFolderSubfolders(string path);

        Task<List<ApplicationDocument>> GetApplicationFolderDocuments(string path);

        Task<ApplicationDocument> GetApplicationDocumentDetails(string pathToDocument);

        Task<Stream> GetApplicationDocumentContent(string pathToDocument);

        Task DeleteApplicationFolderContent(string pathToContent);

        Task<ApplicationFolder> RenameApplicationFolder(string pathToFolder, string newName);

        Task<ApplicationDocument> RenameApplicationDocument(string pathToDocument, string newName);

        Task<ApplicationFolder> AddApplicationFolder(string parentFolder, string name);

        Task<ApplicationDocument> AddApplicationDocument(string parentFolder, string name, Stream content);

        #endregion

        #region Cloud Room
        void ClearCounters();
        void DestroyCellSet(Cellset cellset);
        

        /// <summary>
        /// Writes one cell, given as a string value and addressed by cube name and Tm1Tuple, and
        /// takes an ILogger rather than the IArchiveLogger used by batch reads.
        /// </summary>
        void UpdateCubeValue(string cubeName, Tm1Tuple tuple, string value, ILogger logger);

        bool IsExpandAboveMdxSupported();
        #endregion
    }
}
