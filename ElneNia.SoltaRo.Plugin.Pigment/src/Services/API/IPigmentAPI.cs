/*
 * Declares the synchronous Pigment operations: testing the connection, reading a workspace, its
 * dimensions and elements, querying data and saving one value.
 */
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model;
using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API
{
    /// <summary>
    /// Synchronous calls, unlike IPigmentConnection, whose fetches return tasks.
    /// </summary>
    public interface IPigmentAPI
    {
        void TestConnection();
        /// <summary>
        /// Callers may omit workspaceId; it then arrives as null, and the implementation decides
        /// which workspace that selects.
        /// </summary>
        PigmentWorkspace GetWorkspace(string workspaceId = null);
        List<string> GetDimensions();
        List<string> GetElements(string dimension);
        PigmentDataResult GetData(PigmentQuery query);
        void SaveData(PigmentInputTuple input, object value);
    }
}
