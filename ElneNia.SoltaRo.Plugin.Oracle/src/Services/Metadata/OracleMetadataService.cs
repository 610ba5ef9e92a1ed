using ElneNia.SoltaRo.Plugin.Oracle.Services.API;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetDimensions;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetElements;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.Metadata
{
    /// <summary>
    /// Loads the dimensions and members of one application and resolves members by name, alias or
    /// function expression.
    /// </summary>
    public class OracleMetadataService : IOracleMetadataService
    {
        private readonly IOracleAPI _oracleAPI;

        /// <summary>
        /// Stays null until Load runs, so lookups made before Load throw.
        /// </summary>
        private ILookup<string, OracleMember> _dimensionLookupByName;

        private ILookup<string, OracleMember> _dimensionLookupByAlias;

        /// <summary>
        /// The target application
        /// </summary>
        public string Application { get; }

        public List<OracleDimension> Dimensions { get; private set; } = new List<OracleDimension>();

        public OracleMetadataService(IOracleAPI oracleAPI, string application)
        {
            _oracleAPI = oracleAPI;

            Application = application;
        }

        /// <summary>
        /// Loads metadata from the server
        /// </summary>
        /// <returns></returns>
        public async Task Load()
        {
            //Server responds with cube assignments, we will filter those out client side if needed.
            var allDimensions = await _oracleAPI.GetDimensions(Application);

            Dimensions = allDimensions.AppDimensions
                .Select(x => new OracleDimension(x)).ToList();

            // One GetElements call per dimension, awaited one after another, so load time grows
            // with the number of dimensions.
            foreach (var oracleDimension in Dimensions)
            {
                //Generate member list from design time children
                var dimensionMembers = await _oracleAPI.GetElements(Application, oracleDimension.Name);

                if (dimensionMembers != null)
                {

                    oracleDimension.CubeList = dimensionMembers.UsedIn
                        .ToList();

                    oracleDimension.Members = dimensionMembers.Children
                        .Select(x => new OracleMember(oracleDimension.Name, x))
                        .ToList();
                }
            }

            //Build a lookup of members by name across all dimensions
            _dimensionLookupByName = Dimensions
                .SelectMany(x =>
                    x.Members.Flatten(y => y.Members))
                .ToLookup(x => x.Name, x => x);

            //Build a lookup of members by alias across all dimensions
            _dimensionLookupByAlias = Dimensions
                .SelectMany(x =>
                x.Members.Flatten(y => y.Members))
                .ToLookup(x => x.Alias, x => x);
        }

        /// <summary>
        /// A dimension left with a null CubeList adds no cubes.
        /// </summary>
        public List<string> GetCubes() =>
            Dimensions.SelectMany(x => x.CubeList ?? Enumerable.Empty<string>()).Distinct().ToList();

        public List<string> GetDimensions(string cubeName = null)
        {
            if (string.IsNullOrEmpty(cubeName))
            {
                return Dimensions
                    .Select(x => x.Name)
                    .ToList();
            }
            else
            {
                // A dimension whose CubeList is null is in no cube.
                return Dimensions
                    .Where(x => x.CubeList?.Contains(cubeName) == true)
                    .Select(x => x.Name)
                    .ToList();
            }
        }

        /// <summary>
        /// Gets a flattened list of elements in hierarchy
        /// </summary>
        /// <returns></returns>
        public List<string> GetElements(string dimensionName) =>
            Dimensions.FirstOrDefault(x => x.Name == dimensionName)?.Members.Flatten(x => x.Members)
            .Select(x => x.Name)
            .ToList() ?? new List<string>();

        /// <summary>
        /// Hyperion adds an extra \n character to some members that cause lookups to fail
        /// </summary>
        /// <param name="name"></param>
        /// <param name="cubeName"></param>
        /// <returns></returns>
        public OracleMember GetMemberByName(string name, string cubeName = null)
        {
            // A null name stays null, and indexing the lookup with a null key is expected to
            // return an empty group.
            var member = name?.Replace("\n", "");

            //See if this is an alias
            var resultByName = FilterByCubesUsing(_dimensionLookupByName[member], cubeName)?.FirstOrDefault();
            var resultByAlias = FilterByCubesUsing(_dimensionLookupByAlias[member], cubeName)?.FirstOrDefault();

            // The name match is preferred over the alias match, and a function expression is tried
            // only when both fail.
            return resultByName ?? resultByAlias ?? GetMemberFunctionExpression(member, cubeName);
        }

        /// <summary>
        /// Resolve function expressions such as Descendants([Period].[1]), W_ProjLoc(405), ToFilterMember([Period].[1])
        /// </summary>
        /// <param name="memberName"></param>
        /// <param name="cubeName"></param>
        /// <returns></returns>
        private OracleMember GetMemberFunctionExpression(string memberName, string cubeName)
        {
            if (IsMemberFunction(memberName))
            {
                try
                {
                    // The Function group is greedy, so in "A(B(C))" it captures "A(B" and the
                    // argument "C)".
                    var regex = new Regex(@"(?<Function>.*).*\((?<Argument>.*)\)");
                    var match = regex.Match(memberName);

                    //This needs to be a single member function, nested functions won't work in this context
                    if (match.Success && regex.Matches(memberName).Count == 1)
                    {
                        var functionName = match.Groups["Function"].Value;
                        var functionMemberExpression = match.Groups["Argument"].Value;

                        //Resolve the function member against the metadata, if its not found its not valid
                        var resolvedMember = GetMemberByName(functionName, cubeName);

                        if (resolvedMember != null)
                        {
                            //Replace the function name portion with the meta data name and return
                            var newMemberName = regex.Replace(memberName, resolvedMember.Name + "(" + functionMemberExpression + ")");

                            // Copies the resolved member's fields, with the rebuilt expression
                            // used as both name and alias.
                            var newElement = new Child()
                            {
                                Name = newMemberName,
                                ID = resolvedMember.ID,
                                Alias = newMemberName,
                                DimName = resolvedMember.DimensionName,
                                Path = resolvedMember.Path,
                                Description = resolvedMember.Description,
                                UniqueName = resolvedMember.UniqueName,
                                UsedIn = resolvedMember.UsedInCubes
                            };

                            //Create a copy with the new name but everything else the same
                            return new OracleMember(resolvedMember.DimensionName, newElement);
                        }


                    }
                }
                catch
                {
                    //Member is probably just inherently invalid
                }
            }

            return null;
        }

        /// <summary>
        /// Checks only that both parentheses are present; their order and balance are not checked.
        /// </summary>
        private bool IsMemberFunction(string memberName) => memberName?.Contains("(") == true && memberName.Contains(")");

        /// <summary>
        /// Filters the member collection down to members in the cube namespace
        /// </summary>
        /// <param name="members"></param>
        /// <param name="cubeName"></param>
        /// <returns></returns>
        private IEnumerable<OracleMember> FilterByCubesUsing(IEnumerable<OracleMember> members, string cubeName = null)
        {
            // With no cube given, members are returned unfiltered.
            if (string.IsNullOrWhiteSpace(cubeName))
            {
                return members;
            }
            else if (members == null)
            {
                return null;
            }
            else
            {
                // Members whose UsedInCubes is null are dropped rather than throwing.
                return members.Where(x => x.UsedInCubes?.Contains(cubeName) == true);
            }
        }
    }
}
