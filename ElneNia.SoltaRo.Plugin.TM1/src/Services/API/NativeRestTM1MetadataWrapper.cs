using Newtonsoft.Json;
using System.Text;
using ElneNia.SoltaRo.Plugin.TM1.Services.API.Exceptions;
using ElneNia.SoltaRo.Plugin.TM1.Services.API.Model;
using ElneNia.SoltaRo.Plugin.TM1.Services.API.Utils;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.TM1.REST.Server;
using ElneNia.Toolkit.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API;

/// <summary>
/// Wraps a native REST TM1 server connection for metadata and control object access.
/// </summary>
public class NativeRestTM1MetadataWrapper : ITM1MetadataWrapper
{
    #region Fields

    private readonly IServer               _metadataServerConnection;
    private readonly FilterDefinitions     _soltaRoObjectFilter;
    private          bool?                 _userIsDataAdmin;
    private          bool?                 _userIsSecurityAdmin;

    #endregion

    #region Constructors

    /// <summary>
    /// Creates a wrapper for the specified native REST server connection.
    /// </summary>
    /// <param name="metadataServerConnection">The native REST server connection.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public NativeRestTM1MetadataWrapper(IServer metadataServerConnection)
    {
        _metadataServerConnection = metadataServerConnection ?? throw new ArgumentNullException(nameof(metadataServerConnection), @"Native REST server cannot be null.");

        _soltaRoObjectFilter  = new FilterDefinitions { Operator = QueryLogicalOperator.Or };
        _soltaRoObjectFilter.AddFilter(QueryFilterOption.StartsWith, "Name", @"'}SoltaRo_'");

        ServerName = metadataServerConnection.Name;

        ValidateSession();
    }

    #endregion

    #region Properties

    /// <summary>
    ///     Gets the name of the TM1 Server.
    /// </summary>
    public string ServerName { get; protected set; }

    #endregion

    #region Methods

    /// <summary>
    /// Verify that the SoltaRo Polling cubes, dimensions, and TI processes exist.
    /// </summary>
    public bool DoSoltaRoPollingObjectsExist()
    {
        FilterDefinitions filterDefinition = new FilterDefinitions {Operator = QueryLogicalOperator.Or};
        // Each filtered name is wrapped in single quotes because it is placed as a literal in the
        // REST $filter expression. This prefix narrows both the dimension and the cube lookups to
        // the queued-job objects.
        filterDefinition.AddFilter(QueryFilterOption.StartsWith, "Name", "'}SoltaRo__Queued'");
        
        List<string>    dimensions        = _metadataServerConnection.GetDimensionList(true, filterDefinition);

        foreach (string dimensionName in TM1Constants.SoltaRoDimensionListPollingOnly)
        {
            // The comparison uses TM1Equals rather than ordinal equality, so the check follows
            // server naming rules and not exact casing.
            if (dimensions.FirstOrDefault(d => d.TM1Equals(dimensionName)) == null)
            {
                return false;
            }
        }

        //Check for monitoring cubes.
        List<string> cubes = _metadataServerConnection.GetCubeList(true, filterDefinition);

        foreach (string cubeName in TM1Constants.SoltaRoCubeDefinitionsPollingOnly.Keys)
        {
            if (cubes.FirstOrDefault(d => d.TM1Equals(cubeName)) == null)
            {
                return false;
            }
        }

        foreach (string processName in TM1Constants.SoltaRoCubePollingTIList)
        {
            if (_metadataServerConnection.Processes.Exists(processName))
            {
                continue;
            }

            //continue if the object is added to the standard SoltaRo file toolkit but not the base SoltaRo_Polling_TM1.json.
            if (processName.Equals("SoltaRo - Add Queued Job For Workspace Sample"))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Verify that the SoltaRo Rest API TI processes exist
    /// </summary>
    public bool DoSoltaRoRestApiObjectsExist()
    {
        foreach (string processName in TM1Constants.SoltaRoRestApiTIList)
        {
            if (_metadataServerConnection.Processes.Exists(processName))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    ///     Gets a value that indicates whether the user is a Data Admin.
    /// </summary>
    public bool UserIsDataAdmin
    {
        get
        {
            // Caches only once a session exists. Without an active session the property returns
            // false but leaves the cache empty, so a later read tries again.
            if (!_userIsDataAdmin.HasValue && ValidateSession())
            {
                // Flag test on the user type. A user whose type has several bits set is a data
                // admin whenever the Admin bit is among them.
                _userIsDataAdmin = (_metadataServerConnection.ActiveSession.User.Type & UserTypes.Admin) != 0;
            }

            return _userIsDataAdmin ?? false;
        }
    }

    /// <summary>
    ///     Gets a value that indicates whether the user is a Security Admin.
    /// </summary>
    public bool UserIsSecurityAdmin
    {
        get
        {
            if (!_userIsSecurityAdmin.HasValue && ValidateSession())
            {
                _userIsSecurityAdmin = (_metadataServerConnection.ActiveSession.User.Type & UserTypes.SecurityAdmin) != 0;
            }

            return _userIsSecurityAdmin ?? false;
        }
    }

    /// <summary>
    ///     Clears cached TM1 connection properties.
    /// </summary>
    public void ClearCache()
    {
        // Refreshes first so the next admin check reads the server's current user state rather
        // than the values cached here.
        _metadataServerConnection.Refresh();            
            
        _userIsDataAdmin = null;
        _userIsSecurityAdmin = null;
    }

    /// <summary>
    ///     Creates SoltaRo_Polling cube and dimension on the TM1 Server.
    /// </summary>
    public void CreateSoltaRoCubePollingObjects()
    {
        try
        {
            TestConnection();
        }
        catch (Exception ex)
        {
            // Both admin flags are passed in so the exception can tell a connection failure for an
            // admin apart from one for a non-admin.
            throw new TM1ConnectionExceptionException(this.UserIsDataAdmin && this.UserIsSecurityAdmin, ex);
        }

        // Creating objects needs both data and security admin rights. Otherwise nothing is created
        // and the call throws.
        if ((this.UserIsDataAdmin && this.UserIsSecurityAdmin))
        {
            // Both server listings are taken once, before any creation, and are not refreshed
            // afterwards. The cube loop below sees the state that existed before the new
            // dimensions were added.
            List<string> cubesInTM1Server      = this.GetSoltaRoCubeNamesOnServer();
            List<string> dimensionsInTM1Server = this.GetSoltaRoDimensionNamesOnServer();

            IReadOnlyDictionary<string, IReadOnlyList<string>>                                                  cubeDefinitions                = TM1Constants.SoltaRoCubeDefinitionsPollingOnly;
            IReadOnlyList<string>                                                                               dimDefinitions                 = TM1Constants.SoltaRoDimensionListPollingOnly;
            IReadOnlyDictionary<string, IReadOnlyList<KeyValuePair<string, PAMemberTypes>>> dimensionDefinitions           = TM1Constants.SoltaRoDimensionDefinitionsPollingOnly;

            // Dimensions are created before cubes because AddCube refers to them by name.
            foreach (KeyValuePair<string, IReadOnlyList<KeyValuePair<string, PAMemberTypes>>> dimDefinition in dimensionDefinitions)
            {
                // An existing dimension is skipped whole. Missing elements in it are added by the
                // later element pass.
                if (dimensionsInTM1Server.Exists(dim => dim.TM1Equals(dimDefinition.Key)))
                {
                    continue;
                }

                List<IElement> elements = new List<IElement>(dimDefinition.Value.Count);

                foreach (KeyValuePair<string, PAMemberTypes> kvp in dimDefinition.Value)
                {
                    // Passes no parents, attributes or other extras. The element only gets its
                    // name and the type mapped from the member type.
                    elements.Add(new Element(kvp.Key, 0, 0, NativeRestTM1Utils.ToElementType(kvp.Value), null, null, null));
                }

                try
                {
                    this._metadataServerConnection.Dimensions.AddDimension(dimDefinition.Key, elements);
                }
                catch (Exception ex)
                {
                    throw new UserCannotCreateObjectsException(ex);
                }
            }

            //create the cubes
            foreach (KeyValuePair<string, IReadOnlyList<string>> cubeDef in cubeDefinitions)
            {
                if (cubesInTM1Server.Exists(cube => cube.TM1Equals(cubeDef.Key)))
                {
                    continue;
                }

                try
                {
                    this._metadataServerConnection.Cubes.AddCube(cubeDef.Key, cubeDef.Value.ToList());
                }
                catch (Exception ex)
                {
                    throw new UserCannotCreateObjectsException(ex);
                }
            }

            //add the elements
            foreach (string dim in dimDefinitions)
            {
                // Indexes the definitions dictionary by the list entry, so every name in the
                // polling dimension list must also be a key in the definitions. Otherwise a
                // KeyNotFoundException is thrown and passes through the catch below uncaught.
                foreach (KeyValuePair<string, PAMemberTypes> element in dimensionDefinitions[dim])
                {
                    try
                    {
                        if (!_metadataServerConnection.Dimensions.MemberExists(dim, element.Key))
                        {
                            this._metadataServerConnection.Dimensions.AddElement(dim, element.Key, NativeRestTM1Utils.ToElementType(element.Value));
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new UserCannotCreateObjectsException(ex);
                    }
                }
            }
                
            // Processes are added last because they may refer to the cubes and dimensions created
            // above.
            this.AddMissingTIProcessesOnServer(TM1Constants.SoltaRoCubePollingTIList.ToList());
        }
        else
        {
            throw new UserCannotCreateObjectsException(new Exception("Cannot create SoltaRo Cube Polling objects."));
        }

        // Reached only on success. If any step throws, the caches and admin flags stay as they
        // were.
        this.ClearCache();
        return;
    }

    /// <summary>
    ///     Creates the SoltaRo Rest API TI processes on the TM1 Server.
    /// </summary>
    public void CreateSoltaRoRestApiObjects()
    {
        try
        {
            TestConnection();
        }
        catch (Exception ex)
        {
            throw new TM1ConnectionExceptionException(this.UserIsDataAdmin && this.UserIsSecurityAdmin, ex);
        }

        if ((this.UserIsDataAdmin && this.UserIsSecurityAdmin))
        {
            this.AddMissingTIProcessesOnServer(TM1Constants.SoltaRoRestApiTIList.ToList());
        }
        else
        {
            throw new UserCannotCreateObjectsException(new Exception("Cannot create SoltaRo Rest API objects."));
        }

        this.ClearCache();
    }

    /// <summary>
    ///     Determines whether the TM1 Server is Available and Connected.
    /// </summary>
    public void TestConnection()
    {
        _metadataServerConnection.Refresh();

        if (!_metadataServerConnection.Available)
        {
            throw new TM1NotAvailableException();
        }

        if (!_metadataServerConnection.Connected)
        {
            throw new TM1NotConnectedException();
        }
    }

    /// <summary>
    /// Get all the loaded dimensions in the TM1 Instance.
    /// </summary>
    /// <param name="includeControlDimensions">Should or should not include control dimensions.</param>
    /// <returns>List of strings for the dimensions exist in the TM1 Instance</returns>
    /// <example>List of strings: D1, D2, D3, ...</example>
    public List<string> GetDimensions(bool includeControlDimensions = false)
    {
        try
        {
            return _metadataServerConnection.GetDimensionList(includeControlDimensions, null);
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Gets all the Hierarchies of the dimension specified by dimension.
    /// </summary>
    /// <param name="dimension">The dimension with the hierarchies that need to be returned.</param>
    /// <returns>List of Hierarchy names</returns>
    /// <example>List of strings: D1Hier1, D1Hier2, D1Hier3, D1Hier4</example>
    public List<string> GetHierarchies(string dimension)
    {
        try
        {
            List<string> result = _metadataServerConnection.GetDimensionHierarchyList(dimension);
            // The list is sorted before duplicates are removed. Distinct keeps first-seen order,
            // so the result stays sorted.
            result = result.OrderBy((t) => t).ToList();
            // Any server error returns an empty list, so an unknown dimension looks the same as
            // one with no hierarchies.
            result = result.Distinct().ToList();

            return result;
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Gets all the subsets of the dimension specified by dimension.
    /// </summary>
    /// <param name="dimension">The dimension with the subsets that need to be returned.</param>
    /// <returns>List of subset names</returns>
    /// <example>List of strings: s1, s2, s3, ...</example>
    public List<string> GetSubsets(string dimension)
    {
        try
        {
            List<Tuple<string,string>> privateSubsets = _metadataServerConnection.GetDimensionSubsetList(dimension, null, false);
            List<Tuple<string, string>> publicSubsets= _metadataServerConnection.GetDimensionSubsetList(dimension, null, true);

            // A subset name that is both private and public appears once. Sorting uses default
            // string comparison.
            List<string> result = privateSubsets.Concat(publicSubsets).OrderBy((t) => t.Item1).Select((t) => t.Item1).ToList();
            result = result.Distinct().ToList();

            return result;
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Gets all the subsets of the dimension and hierarchy specified by dimension and hierarchy.
    /// </summary>
    /// <param name="dimension">The dimension with the subsets that need to be returned.</param>
    /// <param name="hierarchy">The hierarchy with the subsets that need to be returned.</param>
    /// <returns>List of subset names</returns>
    /// <example>List of strings: s1, s2, s3, ...</example>
    public List<string> GetSubsets(string dimension, string hierarchy)
    {
        try
        {
            List<Tuple<string, string>> privateSubsets = _metadataServerConnection.GetDimensionSubsetList(dimension, hierarchy, false);
            List<Tuple<string, string>> publicSubsets = _metadataServerConnection.GetDimensionSubsetList(dimension, hierarchy, true);

            List<string> result = privateSubsets.Concat(publicSubsets).OrderBy((t) => t.Item1).Select((t) => t.Item1).ToList();
            result = result.Distinct().ToList();

            return result;
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Get all the attributes in the dimension specified by dimension.
    /// </summary>
    /// <param name="dimensionName">The dimension with the attributes that need to be returned.</param>
    /// <returns>List of attribute definition</returns>
    public List<IAttributeDefinition> GetElementAttributeDefinitions(string dimensionName)
    {
        try
        {
            return _metadataServerConnection.Dimensions.GetElementAttributeDefinitions(dimensionName).ToList();
        }
        catch (Exception)
        {
            return new List<IAttributeDefinition>();
        }
    }

    /// <summary>
    /// Determines whether a dimension contains the specified subset name
    /// </summary>
    /// <param name="dimensionName">The Dimension</param>
    /// <param name="subsetName">Name of the Subset Element</param>
    /// <returns>true or false</returns>
    public bool SubsetExists(string dimensionName, string subsetName)
    {
        try
        {
            // The dimension name is passed as the hierarchy name too, meaning the same-named
            // default hierarchy. The private subset is checked first and the public one second.
            return (this._metadataServerConnection.Dimensions.SubsetExists(dimensionName, dimensionName, subsetName, false) || this._metadataServerConnection.Dimensions.SubsetExists(dimensionName, dimensionName, subsetName, true));
        }
        catch (RESTResponseException)
        {
            return false;
        }
    }

    /// <summary>
    /// Determines whether a dimension and hierarchy contains the specified subset name
    /// </summary>
    /// <param name="dimensionName">The Dimension</param>
    /// <param name="hierarchyName">The Hierarchy</param>
    /// <param name="subsetName">Name of the Subset Element</param>
    public bool SubsetExists(string dimensionName, string hierarchyName, string subsetName)
    {
        try
        {
            return (this._metadataServerConnection.Dimensions.SubsetExists(dimensionName, hierarchyName, subsetName, false) || this._metadataServerConnection.Dimensions.SubsetExists(dimensionName, hierarchyName, subsetName, true));
        }
        catch (RESTResponseException)
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the child elements of the specified parent element in a dimension
    /// </summary>
    /// <param name="dimensionName">The Dimension</param>
    /// <param name="parentName">Rollup Element to Query</param>
    /// <returns>List of child elements</returns>
    public List<string> GetChildElements(string dimensionName, string parentName)
    {
        // Elements are only looked up when the dimension exists. A missing dimension or any lookup
        // error returns an empty list.
        if (this._metadataServerConnection.Dimensions.Exists(dimensionName))
        {
            try
            {
                List<IEdge> children = _metadataServerConnection.Dimensions.GetChildElements(dimensionName, parentName);

                List<string> result = new List<string>(children.Count);

                foreach (IEdge child in children)
                {
                    result.Add(child.ChildName);
                }

                return result;
            }
            catch (Exception) { }
        }

        return new List<string>(0);
    }

    /// <summary>
    /// Determines whether a dimension contains the specified element name
    /// </summary>
    /// <param name="dimensionName">The Dimension</param>
    /// <param name="elementName">Name of the Element</param>
    /// <returns>true or false</returns>
    public bool ElementExists(string dimensionName, string elementName)
    {
        // Returns false instead of throwing when the connection or its Dimensions collection is
        // null.
        return _metadataServerConnection?.Dimensions?.MemberExists(dimensionName, elementName) ?? false;
    }

    /// <summary>
    /// Determines if a dimension contains the specified element as a child element of parent
    /// </summary>
    /// <param name="dimensionName">The Dimension</param>
    /// <param name="parentName">The Parent Element</param>
    /// <param name="elementName">The Element to Check</param>
    /// <returns>true or false</returns>
    public bool ElementExistsAsChild(string dimensionName, string parentName, string elementName)
    {
        // Parent and element are passed in reverse order: element first, then parent.
        return _metadataServerConnection?.Dimensions?.MemberExistsAsChild(dimensionName, elementName, parentName) ?? false;
    }

    /// <summary>
    /// Get all the elements in the subset specified by dimension and subset
    /// </summary>
    /// <param name="dimensionName">The dimension with the subsets that need to be returned.</param>
    /// <param name="subsetName">The subset with the subset that need to be returned.</param>
    /// <param name="aliasName">The alias name for getting the elements, or null if no alias is to be used.</param>
    /// <returns>List of subset names</returns>
    /// <example>List of strings: e1, e2, e3, ...</example>
    public List<string> GetSubsetElements(string dimensionName, string subsetName, string aliasName = null)
    {
        string mdxQuery;

        try
        {
            // "All" is matched ignoring case and spaces, so "all" and "A L L" both mean the whole
            // hierarchy. Any subset actually named like that can never be read through this
            // method.
            if (new CaseAndSpaceInsensitiveComparer().Equals(subsetName, "All"))
            {
                mdxQuery = $"TM1SubsetAll( [{dimensionName}].[{dimensionName}] )";
                // For "All", no alias is passed, so aliasName is ignored on this branch.
                return this._metadataServerConnection.GetSubsetElementList(dimensionName, null, mdxQuery);
            }
                
            // When a private subset exists it wins over a public one with the same name. If
            // neither exists, isPrivate is false and the public lookup goes ahead.
            bool isPrivate = _metadataServerConnection.Dimensions.SubsetExists(dimensionName, dimensionName, subsetName, false);
            // Reads the alias from the subset chosen above (not private means public). The ?.
            // gives null when no info comes back.
            string selectedAlias = _metadataServerConnection.Dimensions.GetSubsetInfo(dimensionName, dimensionName, subsetName, !isPrivate)?.SelectedAlias;

            mdxQuery = $"TM1SubsetToSet([{dimensionName}].[{dimensionName}],'{subsetName?.Replace("'", "''")}', '{(isPrivate ? "private" : "public")}')";

            // A non-blank aliasName overrides the subset's own alias. A null, empty or whitespace
            // value falls back to the saved alias.
            return _metadataServerConnection.GetSubsetElementList(dimensionName, null, mdxQuery, string.IsNullOrWhiteSpace(aliasName) ? selectedAlias : aliasName);
        }
        catch (RESTResponseException e)
        {
            throw new Exception($"The subset '{dimensionName}:{subsetName}' is invalid. ", e);
        }
    }

    /// <summary>
    /// Get all the elements in the subset specified by dimension and subset
    /// </summary>
    /// <param name="dimensionName">The dimension with the subsets that need to be returned.</param>
    /// <param name="hierarchyName">The hierarchy with the subsets that need to be returned.</param>
    /// <param name="subsetName">The subset with the subset that need to be returned.</param>
    /// <param name="aliasName">The alias name for getting the elements, or null if no alias is to be used.</param>
    /// <returns>List of subset names</returns>
    /// <example>List of strings: e1, e2, e3, ...</example>
    public List<string> GetSubsetElements(string dimensionName, string hierarchyName, string subsetName, string aliasName = null)
    {
        string mdxQuery;

        try
        {
            if (new CaseAndSpaceInsensitiveComparer().Equals(subsetName, "All"))
            {
                mdxQuery = $"TM1SubsetAll( [{dimensionName}].[{hierarchyName}] )";
                return this._metadataServerConnection.GetSubsetElementList(dimensionName, hierarchyName, mdxQuery);
            }

            bool isPrivate = _metadataServerConnection.Dimensions.SubsetExists(dimensionName, hierarchyName, subsetName, false);
            string selectedAlias = _metadataServerConnection.Dimensions.GetSubsetInfo(dimensionName, hierarchyName, subsetName, !isPrivate)?.SelectedAlias;

            mdxQuery = $"TM1SubsetToSet([{dimensionName}].[{hierarchyName}],'{subsetName?.Replace("'", "''")}', '{(isPrivate ? "private" : "public")}')";

            return _metadataServerConnection.GetSubsetElementList(dimensionName, hierarchyName, mdxQuery, string.IsNullOrWhiteSpace(aliasName) ? selectedAlias : aliasName);
        }
        catch (RESTResponseException e)
        {
            throw new Exception($"The subset '{dimensionName}:{subsetName}' is invalid. ", e);
        }
    }

    /// <summary>
    /// Get the subset as an Axis object
    /// </summary>
    /// <param name="dimensionName">The dimension with the subsets that need to be returned.</param>
    /// <param name="subsetName">The subset with the subset that need to be returned.</param>
    /// <param name="aliasName">The alias name for getting the elements, or null if no alias is to be used.</param>
    /// <returns>Axis object</returns>
    public Axis GetSubsetAsAxisSet(string dimensionName, string subsetName, string aliasName = null)
    {
        string mdxQuery;

        try
        {
            if (new CaseAndSpaceInsensitiveComparer().Equals(subsetName, "All"))
            {
                mdxQuery = $"TM1SubsetAll( [{dimensionName}].[{dimensionName}] )";
                return this._metadataServerConnection.GetAxisSetFromMdxQuery(mdxQuery);
            }

            bool   isPrivate = _metadataServerConnection.Dimensions.SubsetExists(dimensionName, dimensionName, subsetName, false);

            mdxQuery = $"TM1SubsetToSet([{dimensionName}].[{dimensionName}],'{subsetName?.Replace("'", "''")}', '{(isPrivate ? "private" : "public")}')";

            return _metadataServerConnection.GetAxisSetFromMdxQuery(mdxQuery);
        }
        catch (RESTResponseException e)
        {
            throw new Exception($"The subset '{dimensionName}:{subsetName}' is invalid. ", e);
        }
    }

    /// <summary>
    /// Runs the mdx expression and returns the Axis object.
    /// </summary>
    /// <param name="mdxExpression">The Mdx Expression to Retrieve.</param>
    /// <param name="dimensionName">The dimension, if any, to use the alias for lookup.</param>
    /// <param name="aliasName">The Alias, if any, to Use for Lookup.</param>
    /// <param name="expandAbove">Specifies whether to expand members for subsets above the cell count threshhold.</param>
    /// <returns>An Axis object</returns>
    /// <example>
    /// mdxExpression = "{[Dim1].[All Dim1]}" dimensionName = "Dim1" aliasName = "Alias1".
    /// </example>
    public Axis GetMdxAsAxisSet(string mdxExpression, string dimensionName = null, string aliasName = null, bool expandAbove = false)
    {
        try
        {
            // aliasName is not forwarded: the third argument is the hierarchy (null for the
            // dimension's own). The returned members carry their attributes, and the caller reads
            // the alias from them.
            return _metadataServerConnection.GetAxisSetFromMdxQuery(mdxExpression, dimensionName, null, expandAbove);
        }
        catch (RESTResponseException e)
        {
            throw new Exception("The expression '" + mdxExpression + "' appears to be invalid. ", e);
        }
    }

    /// <summary>
    /// Get the number of elements in the subset specified by dimension and subset
    /// </summary>
    /// <param name="dimensionName">The dimension with the subsets that need to be returned.</param>
    /// <param name="subsetName">The subset with the subset that need to be returned.</param>
    public int GetSubsetElementsCount(string dimensionName, string subsetName)
    {
        try
        {
            if (new CaseAndSpaceInsensitiveComparer().Equals(subsetName, "All"))
            {
                if (this._metadataServerConnection.Dimensions.Exists(dimensionName))
                {
                    // For "All", the dimension size is returned. This size is taken by dimension
                    // only, so the hierarchyName overload also ignores the hierarchy here.
                    return this._metadataServerConnection.DIMSIZ(dimensionName);    
                }

                throw new Exception("The dimension'" + dimensionName + "' is invalid. ");
            }
            
            bool isPrivate = _metadataServerConnection.Dimensions.SubsetExists(dimensionName, dimensionName, subsetName, false);
            // Without the ?. used in GetSubsetElements, missing subset info raises a
            // NullReferenceException. That is not wrapped by the catch.
            return _metadataServerConnection.Dimensions.GetSubsetInfo(dimensionName, dimensionName, subsetName, !isPrivate).ElementCount;
        }
        catch (RESTResponseException e)
        {
            throw new Exception($"The subset '{dimensionName}:{subsetName}' is invalid. ", e);
        }
    }

    /// <summary>
    /// Get the number of elements in the subset specified by dimension and subset
    /// </summary>
    /// <param name="dimensionName">The dimension with the subsets that need to be returned.</param>
    /// <param name="hierarchyName">The hierarchy with the subsets that need to be returned.</param>
    /// <param name="subsetName">The subset with the subset that need to be returned.</param>
    public int GetSubsetElementsCount(string dimensionName, string hierarchyName, string subsetName)
    {
        try
        {
            if (new CaseAndSpaceInsensitiveComparer().Equals(subsetName, "All"))
            {
                if (this._metadataServerConnection.Dimensions.Exists(dimensionName))
                {
                    return this._metadataServerConnection.DIMSIZ(dimensionName);
                }

                throw new Exception("The dimension'" + dimensionName + "' is invalid. ");
            }

            bool isPrivate = _metadataServerConnection.Dimensions.SubsetExists(dimensionName, hierarchyName, subsetName, false);
            return _metadataServerConnection.Dimensions.GetSubsetInfo(dimensionName, hierarchyName, subsetName, !isPrivate).ElementCount;
        }
        catch (RESTResponseException e)
        {
            throw new Exception($"The subset '{dimensionName}:{subsetName}' is invalid. ", e);
        }
    }

    /// <summary>
    /// Get the alias name for the subset, or null if none is set.
    /// </summary>
    /// <param name="dimensionName">The dimension to query</param>
    /// <param name="subsetName">The subset to query</param>
    /// <returns>The alias as a string, or null</returns>
    public string GetSubsetAlias(string dimensionName, string subsetName)
    {
        try
        {
            if (new CaseAndSpaceInsensitiveComparer().Equals(subsetName, "All"))
            {
                if (this._metadataServerConnection.Dimensions.Exists(dimensionName))
                {
                    // The "All" set has no saved alias, so null is returned when the dimension
                    // exists.
                    return null;
                }

                throw new Exception("The dimension'" + dimensionName + "' is invalid. ");
            }

            bool isPrivate = _metadataServerConnection.Dimensions.SubsetExists(dimensionName, dimensionName, subsetName, false);
            return _metadataServerConnection.Dimensions.GetSubsetInfo(dimensionName, dimensionName, subsetName, !isPrivate).SelectedAlias;
        }
        catch (RESTResponseException e)
        {
            throw new Exception($"The subset '{dimensionName}:{subsetName}' is invalid. ", e);
        }
    }

    /// <summary>
    /// Get the alias name for the subset, or null if none is set.
    /// </summary>
    /// <param name="dimensionName">The dimension to query</param>
    /// <param name="hierarchyName">The hierarchy to query</param>
    /// <param name="subsetName">The subset to query</param>
    /// <returns>The alias as a string, or null</returns>
    public string GetSubsetAlias(string dimensionName, string hierarchyName, string subsetName)
    {
        try
        {
            if (new CaseAndSpaceInsensitiveComparer().Equals(subsetName, "All"))
            {
                if (this._metadataServerConnection.Dimensions.Exists(dimensionName))
                {
                    return null;
                }

                throw new Exception("The dimension'" + dimensionName + "' is invalid. ");
            }

            bool isPrivate = _metadataServerConnection.Dimensions.SubsetExists(dimensionName, hierarchyName, subsetName, false);
            return _metadataServerConnection.Dimensions.GetSubsetInfo(dimensionName, hierarchyName, subsetName, !isPrivate).SelectedAlias;
        }
        catch (RESTResponseException e)
        {
            throw new Exception($"The subset '{dimensionName}:{hierarchyName}:{subsetName}' is invalid. ", e);
        }
    }

    /// <summary>
    /// Gets the count of elements in the mdx expression specified by mdxExpr.
    /// </summary>
    /// <param name="dimensionName">The dimension with as the scope of the expression.</param>
    /// <param name="mdxExpr">The Mdx that need to be executed.</param>
    /// <returns>Count of elements</returns>
    public int GetElementsCountFromMdx(string dimensionName, string mdxExpr)
    {
        // Fetches every element and counts them. The cost grows with the size of the set.
        return GetElementsFromMdx(dimensionName, mdxExpr, null).Count;
    }

    /// <summary>
    /// Gets the Bool value in the cube specified by id and intersection.
    /// </summary>
    /// <param name="cubeName">The cube to read.</param>
    /// <param name="elementKeys">The intersection from which the value will be read.</param>
    /// <returns>Bool value</returns>
    public bool GetBoolValueFromCube(string cubeName, string[] elementKeys)
    {
        // Only a value of exactly "1" counts as true. A value such as "true" or "1.0" gives false.
        // The cast in GetStringValueFromCube throws if the cell holds a number.
        return GetStringValueFromCube(cubeName, elementKeys).ToLower() == "1";
    }

    /// <summary>
    /// Gets the String value in the cube specifie by id and intersection.
    /// </summary>
    /// <param name="cubeName">The cube to read.</param>
    /// <param name="elementKeys">The intersection from which the value will be read.</param>
    /// <returns>A string value</returns>
    public string GetStringValueFromCube(string cubeName, string[] elementKeys)
    {
        // A null cell becomes an empty string. A non-string value makes the cast throw
        // InvalidCastException.
        return  (string) (_metadataServerConnection.Cubes[cubeName].GetValue(elementKeys.ToList()).Value ?? string.Empty);
    }

    /// <summary>
    /// Gets the Numeric value in the cube specified by id and intersection.
    /// </summary>
    /// <param name="cubeName">The cube to read.</param>
    /// <param name="elementKeys">The intersection from which the value will be read.</param>
    /// <returns>A double</returns>
    public double GetNumericValueFromCube(string cubeName, string[] elementKeys)
    {
        return Convert.ToDouble(_metadataServerConnection.Cubes[cubeName].GetValue(elementKeys.ToList()).Value ?? 0.0d);
    }

    /// <summary>
    /// Runs the mdx expression passed in and returns a string enumerable.
    /// </summary>
    /// <param name="mdxExpr">The Mdx that need to be executed.</param>
    /// <param name="dimensionName">The dimension with as the scope of the expression.</param>
    /// <param name="aliasName">The alias to use for the element's attributes.</param>
    /// <returns>List of element names</returns>
    /// <example>List of strings: e1, e2, e3, ...</example>
    public List<string> GetElementsFromMdx(string dimensionName, string mdxExpr, string aliasName = null)
    {
        return this._metadataServerConnection.GetSubsetElementList(dimensionName, null, mdxExpr, aliasName);
    }

    /// <summary>
    /// Determines whether the object passed in represents a member label.
    /// </summary>
    /// <param name="viewValue">Valid PAViewValueTypes value.</param>
    public bool IsMemberLabel(object viewValue)
    {
        // Anything that is not a boxed PAViewValueTypes, null included, gives false.
        if (viewValue is PAViewValueTypes)
        {
            var val = (PAViewValueTypes) viewValue;
            return val == PAViewValueTypes.MemberLabel;
        }

        return false;
    }

    /// <summary>
    /// Determines whether the object passed in represents a string value.
    /// </summary>
    /// <param name="viewValue">Valid PAViewValueTypes value.</param>
    public bool IsStringValue(object viewValue)
    {
        if (viewValue is PAViewValueTypes)
        {
            var val = (PAViewValueTypes) viewValue;
            return val == PAViewValueTypes.StringValue;
        }

        return false;
    }

    /// <summary>
    /// Determines whether the object passed in represents a numeric value.
    /// </summary>
    /// <param name="viewValue">Valid PAViewValueTypes value.</param>
    public bool IsNumericValue(object viewValue)
    {
        if (viewValue is PAViewValueTypes)
        {
            var val = (PAViewValueTypes) viewValue;
            return val == PAViewValueTypes.NumericValue;
        }

        return false;
    }

    /// <summary>
    /// Returns a collection of elements in the queued job queue that are ready to run for {workspaceName}.
    /// </summary>
    /// <param name="workspaceName">The workspace whose queued jobs are returned.</param>
    /// <returns>A collections of elements as an object{element name, parameters, ready to run}</returns>
    public object[,,] GetQueuedJobs(string workspaceName)
    {
        object[,,] queuedJobs = null;

        try
        {
            Cellset cellSetParams = this.GetJobQueueCellset(workspaceName);
            try
            {
                queuedJobs = NativeRestTM1Utils.ToViewData(cellSetParams);

                if (queuedJobs != null)
                {
                    string[] readyToRun = { null, "ReadyToRun" };

                    // Walks the row axis of the cellset, so each tuple member name is a job id.
                    // Every returned job gets ReadyToRun written as 0 after its data has been
                    // copied into queuedJobs. A job is handed out by one call and then marked as
                    // no longer ready to run.
                    foreach (string jobName in cellSetParams.Axes[1].Tuples.SelectMany(x => x.Members).Select(y => y.Name).ToList())
                    {
                        readyToRun[0] = jobName;

                        this.SetValueToCube(0, "}SoltaRo__Queued Jobs", readyToRun, false);
                    }
                }
            }
            finally
            {
                // Runs also when ToViewData returned null or a ReadyToRun write threw, so the
                // cellset is not left on the server.
                this.DestroyCellset(cellSetParams.Id);
            }
        }
        catch{}

        return queuedJobs;
    }

    /// <summary>
    /// Determines whether an element exists in an specified dimension
    /// </summary>
    /// <param name="dimensionName">The Dimension</param>
    /// <param name="element">Name of the Element</param>
    /// <returns>true or false</returns>
    public bool ElementExistsInDimension(string dimensionName, string element)
    {
        return this._metadataServerConnection.GetDimensionElementList(dimensionName).Contains(element);
    }

    /// <summary>
    /// Adds the missing TI processes to the TM1 Server.
    /// </summary>
    /// <param name="processNames">List of TI processes to add to the TM1 Server.</param>
    /// <exception cref="UserCannotCreateObjectsException"></exception>
    private void AddMissingTIProcessesOnServer(List<string> processNames)
    {
        List<string> processesInTM1Server = this.GetSoltaRoTIProcessesOnServer();


        foreach (string processName in processNames)
        {
            // Existing processes are matched by TM1Equals against names that start with
            // "SoltaRo - ". Requested names without that prefix are always treated as missing.
            if (processesInTM1Server.Exists(process => process.TM1Equals(processName)))
            {
                continue;
            }

            try
            {
                //serializing the object to take advantage of the custom serialization code for TI processes
                string requestBody = JsonConvert.SerializeObject(TM1Constants.SoltaRoTIDefinitions[processName], new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                this._metadataServerConnection.ExecutePostCommand($"Processes", new StringContent(requestBody, Encoding.UTF8, "application/json")); 
            }
            catch (Exception ex)
            {
                throw new UserCannotCreateObjectsException(ex);
            }
        }

        return;
    }

    /// <summary>
    /// Deletes an element from a TM1 Dimension
    /// </summary>
    /// <param name="dimensionName">Name of the Dimension</param>
    /// <param name="element">Name of the Element</param>
    public void DeleteElement(string dimensionName, string element)
    {
        var dims = _metadataServerConnection.Dimensions;

        if (dims.MemberExists(dimensionName, element))
        {
            dims.DeleteElement(dimensionName, element);
        }
    }

    /// <summary>
    /// Deletes an element from a TM1 Dimension
    /// </summary>
    /// <param name="dimensionName">Name of the Dimension</param>
    /// <param name="rollupName">Rollup Element</param>
    /// <param name="element">Name of the Element</param>
    public void DeleteChildElement(string dimensionName, string rollupName, string element)
    {
        var dims = _metadataServerConnection.Dimensions;

        // Only the parent link is checked. Once it is confirmed, the element is deleted from the
        // whole dimension, not just removed from this rollup.
        if (dims.MemberExistsAsChild(dimensionName, element, rollupName))
        {
            dims.DeleteElement(dimensionName, element);
        }
    }

    /// <summary>
    /// Adds a child element to a specified rollup within a TM1 Dimension
    /// </summary>
    /// <param name="dimensionName">Name of the Dimension</param>
    /// <param name="rollupName">Rollup Element</param>
    /// <param name="element">Name of the Element</param>
    public void SetChildElement(string dimensionName, string rollupName, string element)
    {
        // A new child is created as numeric and a new parent as consolidated. An element that
        // already exists keeps its current type.
        AddElementToRollup(dimensionName, rollupName, element, ElementType.Numeric);
    }

    /// <summary>
    /// Adds a parent element to a specified rollup within a TM1 Dimension
    /// </summary>
    /// <param name="dimensionName">Name of the Dimension</param>
    /// <param name="rollupName">Rollup Element</param>
    /// <param name="element">Name of the Element</param>
    public void SetParentElement(string dimensionName, string rollupName, string element)
    {
        AddElementToRollup(dimensionName, rollupName, element, ElementType.Consolidated);
    }

    /// <summary>
    /// Writes a value to a specific cube using a provided set of key coordinates
    /// </summary>
    /// <param name="value">Value to write to the cube location</param>
    /// <param name="cubeName">Name of the target cube</param>
    /// <param name="elementKeys">List of key element coordinates that denote the target cube location</param>
    /// <param name="proportionalSpread">Whether a proportional spread is requested.</param>
    public void SetValueToCube(object value, string cubeName, string[] elementKeys, bool proportionalSpread)
    {
        // A null value is ignored without writing anything.
        if (value == null)
        {
            return;
        }

        var cubes = _metadataServerConnection.Cubes;

        if (!cubes.Exists(cubeName))
        {
            throw new Exception("Missing cube '" + cubeName + "'");
        }

        if (value is string)
        {
            cubes[cubeName].SetValue(value.ToString(), elementKeys.ToList());
        }
        else
        {
            cubes[cubeName].SetValue(Convert.ToDouble(value), elementKeys.ToList());
        }
    }
    #endregion

    #region Private Methods

    /// <summary>
    ///     Determines if the session is valid or not.
    /// </summary>
    private bool ValidateSession()
    {
        return _metadataServerConnection?.ActiveSession != null;
    }

    /// <summary>
    /// Gets a listing of the SoltaRo cubes on the TM1 Server.
    /// </summary>
    internal List<string> GetSoltaRoCubeNamesOnServer()
    {
        return this._metadataServerConnection.GetCubeList(true, this._soltaRoObjectFilter);
    }

    /// <summary>
    /// Gets a list of the SoltaRo TI processes on the TM1 Server.
    /// </summary>
    internal List<string> GetSoltaRoTIProcessesOnServer()
    {
        List<string> processesInTM1Server = new List<string>();
        // Blocks on .Result for the response body. The same prefix is then checked again on the
        // client side.
        ProcessesSerializationObject soltaRoTIProcessList = JsonConvert.DeserializeObject<ProcessesSerializationObject>(this._metadataServerConnection.ExecuteGetCommand("Processes?$filter=startswith(Name,'SoltaRo - ')").Content.ReadAsStringAsync().Result);

        if (soltaRoTIProcessList?.value == null)
        {
            return processesInTM1Server;
        }

        foreach (ProcessSerializationObject process in soltaRoTIProcessList.value)
        {
            if (process.Name.StartsWith("SoltaRo - "))
            {
                processesInTM1Server.Add(process.Name);
            }
        }

        return processesInTM1Server;
    }

    /// <summary>
    /// Gets a listing of the SoltaRo dimensions on the TM1 Server.
    /// </summary>
    internal List<string> GetSoltaRoDimensionNamesOnServer()
    {
        return this._metadataServerConnection.GetDimensionList(true, this._soltaRoObjectFilter);
    }

    /// <summary>
    /// Executes an MDX query ona TM1 Server and returns a Cellset
    /// </summary>
    /// <param name="mdxQuery">The MDX query to execute.</param>
    internal Cellset GetCellset(string mdxQuery)
    {
        try
        {
            return this._metadataServerConnection.Cellsets.AddCellset(mdxQuery);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Destroys a prebuilt MDX query.
    /// </summary>
    /// <param name="cellsetId">The id of the cellset to delete.</param>
    internal void DestroyCellset(string cellsetId)
    {
        try
        {
            this._metadataServerConnection.Cellsets.DeleteCellset(cellsetId);
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Adds an element to a rollup within a TM1 Dimension, creating the element when missing.
    /// </summary>
    /// <param name="dimensionName">Name of the Dimension</param>
    /// <param name="rollupName">Rollup Element</param>
    /// <param name="elementName">Name of the Element</param>
    /// <param name="elementType">Type of the element to create</param>
    /// <returns>true if the element was added to the rollup</returns>
    private bool AddElementToRollup(string dimensionName, string rollupName, string elementName, ElementType elementType)
    {
        // Blank arguments, a missing rollup, or any failure to add the element or rollup give
        // false. Nothing is thrown.
        if (string.IsNullOrWhiteSpace(dimensionName) || string.IsNullOrWhiteSpace(rollupName) || string.IsNullOrWhiteSpace(elementName))
        {
            return false;
        }

        var dims = _metadataServerConnection.Dimensions;

        if (!dims.MemberExists(dimensionName, rollupName))
        {
            return false;
        }

        if (!dims.MemberExists(dimensionName, elementName))
        {
            try
            {
                dims.AddElement(dimensionName, elementName, elementType);
            }
            catch (Exception)
            {
                return false;
            }
        }

        try
        {
            // Adds the element under the rollup with TM1's default weight of 1, so it adds to the
            // parent's consolidated value.
            dims.AddRollup(dimensionName, rollupName, elementName, 1d);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the cellset of queued jobs for the specified workspace.
    /// </summary>
    /// <param name="workspaceName">The workspace whose queued jobs are read.</param>
    private Cellset GetJobQueueCellset(string workspaceName)
    {
        Cellset cellset;

        // Checked on every call, so adding Workspace Name to the dimension switches to the
        // filtered query with no restart and no cache clear.
        if (IsLegacyQueuedJobsCube())
        {
            // A cube without the Workspace Name element has no way to filter by workspace. All job
            // ids are returned whatever workspaceName was passed.
            cellset = GetCellset("SELECT {[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[Servers],[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[Parameters],[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[Notification List],[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[ReadyToRun]} ON COLUMNS, {TM1SUBSETALL([}SoltaRo__Queued Job Id].[}SoltaRo__Queued Job Id])} ON ROWS FROM [}SoltaRo__Queued Jobs]");
        }
        else
        {
            // The row set is the union of jobs with an empty Workspace Name and jobs whose
            // Workspace Name matches workspaceName. Jobs not tied to a workspace are therefore
            // returned for every workspace. Single quotes are doubled inside the MDX string
            // literal, so a name like O'Neil becomes O''Neil. A null workspaceName gives = '',
            // which only matches the unassigned jobs again.
            cellset = GetCellset("SELECT {[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[Servers],[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[Parameters],[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[Notification List],[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[ReadyToRun],[}SoltaRo__Queued Job Details].[}SoltaRo__Queued Job Details].[Workspace Name]} ON COLUMNS, {UNION(FILTER({TM1SUBSETALL([}SoltaRo__Queued Job Id].[}SoltaRo__Queued Job Id])},[}SoltaRo__Queued Jobs].([}SoltaRo__Queued Job Id].CurrentMember, [}SoltaRo__Queued Job Details].[Workspace Name]) = ''),FILTER({TM1SUBSETALL([}SoltaRo__Queued Job Id].[}SoltaRo__Queued Job Id])},[}SoltaRo__Queued Jobs].([}SoltaRo__Queued Job Id].CurrentMember, [}SoltaRo__Queued Job Details].[Workspace Name]) = '" + workspaceName?.Replace("'", "''") + "'))} ON ROWS FROM [}SoltaRo__Queued Jobs]");
        }

        return cellset;
    }

    /// <summary>
    /// Determines whether the queued jobs cube lacks the Workspace Name element.
    /// </summary>
    private bool IsLegacyQueuedJobsCube()
    {
        // Uses an ordinal List.Contains on the full element list. The name must match exactly,
        // unlike the TM1Equals comparisons used elsewhere.
        return !ElementExistsInDimension("}SoltaRo__Queued Job Details", "Workspace Name");
    }

    #endregion
}
