/*
 * Declares a provider contract over a TM1 server: element, dimension, subset and cube lookups, MDX
 * and cellset queries, application folder and document operations, counters and single-cell
 * updates. It matches ITM1ProviderRw member for member, with two differences: its StoredConnection
 * is a TM1StoredImpersonatingConnection rather than a TM1StoredConnection, and it adds
 * GetUserList. The application folder members return Tasks and are awaited, while the rest return
 * their results directly.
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
    public interface ITM1Provider
    {
        string ServerName { get; }
        Version ServerVersion { get; }
        TM1StoredImpersonatingConnection StoredConnection { get; }

        /// <summary>
        /// Maps a string key to an int count in a ConcurrentDictionary, which several threads can
        /// update without outside locking.
        /// </summary>
        ConcurrentDictionary<string, int> CallCounter { get; }

        /// <summary>
        /// Returns nothing itself; results come back through the processedList callback, which
        /// receives lists of Tm1Tuple, and the cancellation token lets a caller stop the batch.
        /// </summary>
        void GetMultipleCubeValues(string cubeName,
               List<Tm1Tuple> tuples,
               CubeValueSettings cubeValueSettings,
               IArchiveLogger logger,
               Action<List<Tm1Tuple>> processedList,
               CancellationToken cancellationToken);

        object GetCubeValue(string cubeName, Tm1Tuple tuple);

        List<User> GetUserList();
        Element GetElementByName(string dimension, string elementName);
        Element GetElementByName(string dimension, string hierarchy, string elementName);
        Element GetElementByIndex(string dimension, string subset, int index, bool preferPublic);
        IAttributeDefinition GetElementAttributeDefinitions(string dimension, string attribute);
        Element GetElementChildByIndex(string dimension, string elementName, int index);
        int GetElementChildCount(string dimension, string elementName);
        /// <summary>
        /// Parent comes before child here, while IsChildOfElement takes the child first; both are
        /// strings, so the compiler will not catch a swap.
        /// </summary>
        int GetElementWeight(string dimension, string parentElementName, string childElementName);
        bool IsChildOfElement(string dimension, string childElementName, string parentElementName);
        Element GetElementParentByIndex(string dimension, string elementName, int index);
        int GetElementParentCount(string dimension, string elementName);
        int GetDimensionElementCount(string dimension);
        List<Element> GetDimensionElements(string dimension);

        int GetSubsetElementCount(string dimension, string subsetName, bool preferPublic);
        List<Element> GetSubsetElements(string dimension, string subsetName, bool preferPublic);

        /// <summary>
        /// expandAbove defaults to false; IsExpandAboveMdxSupported in this interface returns a
        /// bool that callers can check before passing true.
        /// </summary>
        List<string> GetSubsetElementNamesByMdx(string dimension, string mdx, string alias = null, bool expandAbove = false);

        Dimension GetCubeDimensionByIndex(string cube, int index);
        Dimension GetDimensionByName(string dimension);
        User ActiveSession();
        List<string> GetCubeDimensionList(string cube);

        Axis GetAxisTuplesForMdxSubset(string mdxSubsetQuery, string dimensionName, bool expandAbove = false);
        /// <summary>
        /// subsetMunMappings is a string-to-string dictionary sent along with the query; the
        /// returned Cellset is the type DestroyCellSet accepts.
        /// </summary>
        Cellset GetCellset(string cube, string query, Dictionary<string, string> subsetMunMappings);
        int GetDimensionLevelCount(string dimension);
        ISubset GetSubsetInfo(string dimension, string subset, bool preferPublic);

        #region Application Folders

        /// <summary>
        /// Folder and document paths are plain strings; the rename methods take only the new name,
        /// not a new path.
        /// </summary>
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

        void UpdateCubeValue(string cubeName, Tm1Tuple tuple, string value, ILogger logger);

        bool IsExpandAboveMdxSupported();

        #endregion
    }
}
