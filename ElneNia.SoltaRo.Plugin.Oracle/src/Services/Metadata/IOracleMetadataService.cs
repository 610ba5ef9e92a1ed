/*
 * Contract for an application's Oracle metadata: a Load step, plus lookups of members, cubes,
 * dimensions and elements by name, some of them narrowed by an optional cube.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata
{
    public interface IOracleMetadataService
    {
        List<OracleDimension> Dimensions { get; }
        string Application { get; }

        OracleMember GetMemberByName(string name, string cubeName = null);

        Task Load();

        List<string> GetCubes();

        List<string> GetDimensions(string cube = null);

        List<string> GetElements(string dimension);
    }
}
