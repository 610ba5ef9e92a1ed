/*
 * Wraps a REST connection to give access to the server's dimensions and to edit them. A lazily
 * filled cache (the dimension list and its count) serves Count, both indexers and enumeration; it
 * is guarded by one lock and cleared by Refresh after dimensions are created. All other queries
 * and edits go straight to the server as blocking REST calls built from encoded resource paths.
 * Most edits first check preconditions with Exists, MemberExists or MemberExistsAsChild, so one
 * edit can cost several round trips. Where a hierarchy is not named, the hierarchy named after the
 * dimension is used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.Toolkit.Utils;

// ReSharper disable once CheckNamespace
namespace ElneNia.TM1.REST.Server
{
	/// <summary>
	/// Helper class for managing dimension objects on a TM1 server.
	/// </summary>
	public class Dimensions : IDisposable, IEnumerable<Dimension>
	{
		#region Type-Specific Private Instance Fields

		/// <summary>
		/// Connection used for every request; when it is null, most methods return false or null,
		/// or throw instead of querying.
		/// </summary>
		private readonly RESTConnection _connection;
		/// <summary>
		/// Server version; it decides whether subset queries and subset creation include the
		/// ExpandAbove property.
		/// </summary>
		private readonly Version _serverVersion;
		/// <summary>
		/// Cached dimension count; null means not yet fetched or cleared by Refresh.
		/// </summary>
		private uint? _count;
		/// <summary>
		/// Cached dimension list, filled by PopulateDimensions; null means not loaded.
		/// </summary>
		private List<Dimension> _items;

		#endregion

		#region Type-Specific Private Methods and Operator Overloads

		/// <summary>
		/// Only sets the disposal flag; the internal constructor chains to it.
		/// </summary>
		private Dimensions()
		{
			_disposed = false;
		}

		#endregion

		#region Type-Specific Public Methods and Property Accessors

		/// <summary>
		/// Stores the connection and server version; nothing is fetched until a cached member is
		/// first used.
		/// </summary>
		internal Dimensions(RESTConnection cachedConnection, Version serverVersion)
			: this()
		{
			_connection = cachedConnection;
			_serverVersion = serverVersion;
		}

        /// <summary>
        /// Count is fetched once with a plain-text $count request and then reused until Refresh; it
        /// is read under the same lock as the list cache.
        /// </summary>
        public uint Count
        {
            get
            {
                lock (_lock)
                {
                    if (!_count.HasValue)
                    {
                        _count = RESTTools.GetListCount(_connection, "DimensionCount", "Dimensions/$count?$format=text/plain");
                    }
                    // A null count after the fetch attempt is reported as 0.
                    return _count.GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// Positional access into the cached list, loading it on first use; an index outside the
        /// list makes the list indexer throw.
        /// </summary>
        public Dimension this[int index]
        {
            get
            {
	            lock (_lock)
	            {
		            if (_items == null)
		            {
			            PopulateDimensions();
		            }
		            if (_items != null)
		            {
			            return _items[index];
		            }
	            }
	            throw new ArgumentOutOfRangeException($"Dimension not found at index: {index}");
            }
        }

        /// <summary>
        /// Name lookup ignores spaces and case on both sides, so "Sales Region" matches
        /// "salesregion". It returns null when no name matches rather than throwing.
        /// </summary>
        public Dimension this[string name]
        {
            get
            {
                lock (_lock)
                {
	                if (_items == null)
	                {
		                PopulateDimensions();
	                }
	                if (_items != null)
	                {
		                return
			                _items.Find(
				                i =>
				                    StringHelperFunctions.StripSpacesFromString(i.Name).ToLowerInvariant() ==
				                    StringHelperFunctions.StripSpacesFromString(name).ToLowerInvariant());
	                }
                }
                throw new ArgumentOutOfRangeException("Dimension not found: " + name);
            }
        }

		/// <summary>
		/// Returns a thread-safe enumerator for the IEnumerable interface, using a cached copy of all the TM1 dimensions on the server.
		/// </summary>
		/// <returns></returns>
		public IEnumerator<Dimension> GetEnumerator()
		{
			// The lock covers only loading and creating the enumerator. Refresh replaces the list
			// reference and never changes the old list, so an enumeration already running keeps
			// walking the list it started with.
			lock (_lock)
			{
                if (_items == null)
                {
                    PopulateDimensions();
                }
				return _items.GetEnumerator();
			}
		}
		/// <summary>
		/// Both interface forms forward to the public GetEnumerator so they share its loading and
		/// locking.
		/// </summary>
		IEnumerator<Dimension> IEnumerable<Dimension>.GetEnumerator()
		{
			return GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Range check against the cached Count, with no server call once Count is known. With
		/// Count 3, indexes 0 to 2 pass, while 3 and -1 fail.
		/// </summary>
		public bool Exists(int index)
		{
			return (index >= 0 && index < (long)Count);
		}

		public bool Exists(string name)
		{
			return Exists(name, out _);
		}

		/// <summary>
		/// Asks the server for the named dimension with only its Name selected. It returns true and
		/// the returned name when the request validates and parses; any failure gives false rather
		/// than an exception.
		/// </summary>
		public bool Exists(string name, out string foundDimensionName)
        {
            foundDimensionName = null;
			if (_connection != null)
			{
				var responseTask =
					RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection,
						requestLabel: "DimensionExists",
						escapedResourcePath: $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(name)}')?$select=Name")
						.ConfigureAwait(false).GetAwaiter().GetResult();
				// A failed request, failed validation or parse error is treated as "not found".
				if (responseTask != null && responseTask.ValidateTask() && responseTask.ResponseParseException == null)
				{
					foundDimensionName = responseTask.ParsedResponseValue;
					return foundDimensionName != null;
				}
			}
			return false;
		}

		public bool MemberExists(string dimensionName, string hierarchyName, string memberOrAliasName)
		{
			return MemberExists(dimensionName, hierarchyName, memberOrAliasName, out _);
		}

        /// <summary>
        /// Looks the element up in the given hierarchy; foundMemberName receives the name parsed
        /// from the response and is null on any failure. The result depends only on whether that
        /// name is non-null.
        /// </summary>
        public bool MemberExists(string dimensionName, string hierarchyName, string memberOrAliasName, out string foundMemberName)
        {
            foundMemberName = null;
            if (_connection != null)
            {
                SimpleObjectNameGetTask responseTask =
	                RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection,
		                requestLabel: "DimensionMemberExists",
		                escapedResourcePath: $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')/Elements('{RESTTools.EncodeEntityNameForUrlString(memberOrAliasName)}')?$select=Name")
		                .ConfigureAwait(false).GetAwaiter().GetResult();
                if (responseTask != null && responseTask.ValidateTask() && responseTask.ResponseParseException == null)
                {
                    foundMemberName = responseTask.ParsedResponseValue;
                }
            }
            return foundMemberName != null;
        }

		/// <summary>
		/// The overloads without a hierarchy use the dimension name as the hierarchy name.
		/// </summary>
		public bool MemberExists(string dimensionName, string memberOrAliasName)
        {
			return MemberExists(dimensionName, dimensionName, memberOrAliasName, out _);
        }

		public bool MemberExists(string dimensionName, string memberOrAliasName, out string foundMemberName)
        {
			return MemberExists(dimensionName, dimensionName, memberOrAliasName, out foundMemberName);
        }

		/// <summary>
		/// Note the argument order: child first, then parent. The edge is addressed by its
		/// ParentName and ComponentName keys in the dimension-named hierarchy, and any failed
		/// request counts as "not a child".
		/// </summary>
		public bool MemberExistsAsChild(string dimensionName, string memberOrAliasName, string parentMemberOrAliasName)
		{
			IEdge responseValue = null;
			if (_connection != null)
			{
				var responseTask =
					RESTFactory.RunSingleGetQuery<HierarchyEdgeGetTask>(_connection,
						requestLabel: "ParentChildExists",
						escapedResourcePath: $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Edges(ParentName='{RESTTools.EncodeEntityNameForUrlString(parentMemberOrAliasName)}',ComponentName='{RESTTools.EncodeEntityNameForUrlString(memberOrAliasName)}')")
						.ConfigureAwait(false).GetAwaiter().GetResult();
				if (responseTask != null && responseTask.ValidateTask() && responseTask.ResponseParseException == null)
				{
					responseValue = responseTask.ParsedResponseValue;
				}
			}
			return (responseValue != null);
		}

		/// <summary>
		/// Reads the edges under the parent element. A failed request throws through
		/// CheckForAndThrowRestResponseException, and a null connection returns null rather than an
		/// empty list.
		/// </summary>
		public List<IEdge> GetChildElements(string dimensionName, string parentMemberOrAliasName)
		{
			List<IEdge> responseValue = null;
			if (_connection != null)
			{
				var responseTask =
					RESTFactory.RunSingleGetQuery<HierarchyEdgesGetTask>(_connection,
						requestLabel: "ParentChildren",
						escapedResourcePath: $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Elements('{RESTTools.EncodeEntityNameForUrlString(parentMemberOrAliasName)}')/Edges")
						.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(responseTask);
				responseValue = responseTask.ParsedResponseValue.ToList();
			}
			return responseValue;
		}

		/// <summary>
		/// Returns the edges whose component is the given child, or null if there is no connection
		/// or the element is not found.
		/// </summary>
		public List<IEdge> GetParentElements(string dimensionName, string childMemberOrAliasName)
		{
			List<IEdge> responseValue = null;
			string memberName;
			// MemberExists supplies the element name from the server response, and that name is
			// used in the filter in place of the caller's text.
			if (_connection != null && MemberExists(dimensionName, childMemberOrAliasName, out memberName))
			{
				var responseTask =
					RESTFactory.RunSingleGetQuery<HierarchyEdgesGetTask>(_connection,
						requestLabel: "ParentChildren",
						escapedResourcePath: $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Edges?$filter=Component/Name eq '{RESTTools.EncodeEntityNameForUrlString(memberName)}'")
						.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(responseTask);
				responseValue = responseTask.ParsedResponseValue.ToList();
			}
			return responseValue;
		}

        public bool SubsetExists(string dimensionName, string hierarchyName, string subsetName, bool publicSubsets = true)
        {
            return SubsetExists(dimensionName, hierarchyName, subsetName, out _, publicSubsets);
        }

        /// <summary>
        /// publicSubsets set to false switches the query to the PrivateSubsets collection. As with
        /// Exists, any failure yields false with a null name.
        /// </summary>
        public bool SubsetExists(string dimensionName, string hierarchyName, string subsetName, out string foundSubsetName, bool publicSubsets = true)
        {
            foundSubsetName = null;
            if (_connection != null)
            {
	            var responseTask =
		            RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection,
			            requestLabel: "DimensionSubsetExists",
			            escapedResourcePath: $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName)}')/{(publicSubsets ? "" : "Private")}Subsets('{RESTTools.EncodeEntityNameForUrlString(subsetName)}')?$select=Name")
			            .ConfigureAwait(false).GetAwaiter().GetResult();
	            if (responseTask != null && responseTask.ValidateTask() && responseTask.ResponseParseException == null)
	            {
		            foundSubsetName = responseTask.ParsedResponseValue;
		            return foundSubsetName != null;
	            }
            }
            return false;
        }

        /// <summary>
        /// Forwards with the dimension name as the hierarchy name.
        /// </summary>
        public bool SubsetExists(string dimensionName, string subsetName, bool publicSubsets = true)
        {
            return SubsetExists(dimensionName, dimensionName, subsetName, publicSubsets);
        }

        public bool SubsetExists(string dimensionName, string subsetName, out string foundSubsetName, bool publicSubsets = true)
        {
            return SubsetExists(dimensionName, dimensionName, subsetName, out foundSubsetName, publicSubsets);
        }

		/// <summary>
		/// Checks that the dimension exists, which is one server call, and then returns an
		/// AttributeDefinitions object bound to the ElementAttributes path.
		/// </summary>
		public IAttributeDefinitions GetElementAttributeDefinitions(string dimensionName, string hierarchyName = null)
		{
			if (Exists(dimensionName))
			{
				var encodedDimensionName = RESTTools.EncodeEntityNameForUrlString(dimensionName);
				// A null or whitespace hierarchy falls back to the dimension-named hierarchy.
				var encodedHierarchyName = string.IsNullOrWhiteSpace(hierarchyName) ? encodedDimensionName : RESTTools.EncodeEntityNameForUrlString(hierarchyName);
				return new AttributeDefinitions(_connection,
					$"Dimensions('{encodedDimensionName}')/Hierarchies('{encodedHierarchyName}')/ElementAttributes");
			}
			throw new ArgumentException("The specified dimension does not exist: ", nameof(dimensionName));
		}

		/// <summary>
		/// Fetches subset properties plus the names of its elements. The result of the version
		/// check is appended to the select list, so on older servers ExpandAbove is never
		/// requested.
		/// </summary>
		public ISubset GetSubsetInfoWithElementList(string dimensionName, string hierarchyName, string subsetName, bool publicSubsets = true)
		{
			if (_connection != null)
			{
				string escapedResourcePath = "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) + "')/Hierarchies('" +
				                             RESTTools.EncodeEntityNameForUrlString(hierarchyName) + "')/" + (publicSubsets ? "" : "Private") + "Subsets('" + RESTTools.EncodeEntityNameForUrlString(subsetName) +
				                             "')?$select=Name,UniqueName,Alias,Expression" +
				                             (_serverVersion.CompareTo(RESTConstants.ProductVersion_PA_2_0_4) >= 0 ? ",ExpandAbove" : "") +
				                             "&$expand=Elements($select=Name)";
				var responseTask = RESTFactory.RunSingleGetQuery<SubsetInfoGetTask>(_connection, requestLabel: "DimensionSubsetInfo", escapedResourcePath: escapedResourcePath)
					.ConfigureAwait(false).GetAwaiter().GetResult();
				// Request failures surface as exceptions here rather than as a null result.
				RESTTools.CheckForAndThrowRestResponseException(responseTask);
				return responseTask.ParsedResponseValue;
			}

			throw new RESTNotLoggedInException();
		}

		/// <summary>
		/// Same query as GetSubsetInfoWithElementList, except the element expansion asks only for
		/// the count, which keeps the response small for large subsets.
		/// </summary>
		public ISubset GetSubsetInfo(string dimensionName, string hierarchyName, string subsetName, bool publicSubsets = true)
		{
			if (_connection != null)
			{
				string escapedResourcePath = "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) + "')/Hierarchies('" +
				                             RESTTools.EncodeEntityNameForUrlString(hierarchyName) + "')/" + (publicSubsets ? "" : "Private") + "Subsets('" + RESTTools.EncodeEntityNameForUrlString(subsetName) +
				                             "')?$select=Name,UniqueName,Alias,Expression" +
				                             (_serverVersion.CompareTo(RESTConstants.ProductVersion_PA_2_0_4) >= 0 ? ",ExpandAbove" : "") +
				                             "&$expand=Elements/$count";
				var responseTask = RESTFactory.RunSingleGetQuery<SubsetInfoGetTask>(_connection, requestLabel: "DimensionSubsetInfo", escapedResourcePath: escapedResourcePath)
					.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(responseTask);
				return responseTask.ParsedResponseValue;
			}
			throw new RESTNotLoggedInException();
		}

		/// <summary>
		/// Creates the dimension if it is missing and then adds each missing name as a numeric
		/// element. Calling it on an existing dimension is allowed and only adds what is absent.
		/// </summary>
		public void AddDimension(string dimensionName, List<string> elementNames)
		{
			if (_connection != null && elementNames != null)
			{
				// Duplicate check by distinct count: ["A","B","A"] gives 2 distinct out of 3, so
				// it throws. Plain string equality is used, so "a" and "A" both pass.
				if (elementNames.Distinct().Count() < elementNames.Count)
				{
					throw new ArgumentException("Cannot use the same element more than once in a dimension.");
				}

				if (!Exists(dimensionName))
				{
					var dimensionTask = RESTFactory.RunSinglePostQuery<string, DimensionCreatePostTask>(_connection, requestLabel: "DimensionCreate", escapedResourcePath: "Dimensions", requestValue: dimensionName)
						.ConfigureAwait(false).GetAwaiter().GetResult();
					RESTTools.CheckForAndThrowRestResponseException(dimensionTask);
				}

				// Each element costs an existence query and possibly a post, so the cost grows
				// with the size of the list.
				foreach (string currentMemberName in elementNames)
				{
					if (!MemberExists(dimensionName, currentMemberName))
					{
						var bindResourcePath = "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) + "')/Hierarchies('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) +
						                       "')/tm1.SetElement";
						var elementTask = RESTFactory.RunSinglePostQuery<IElement, ElementAddPostTask>(_connection, requestLabel: "ElementAdd", escapedResourcePath: bindResourcePath, requestValue: new Element(currentMemberName, 0, 0, ElementType.Numeric, null, null, null))
							.ConfigureAwait(false).GetAwaiter().GetResult();
						RESTTools.CheckForAndThrowRestResponseException(elementTask);
					}
				}

				// Clears the cache so Count and the indexers see the new dimension.
				Refresh();
			}
			else
			{
				throw new ArgumentException(
					"One or more parameters needed to create the dimension are invalid.");
			}
		}

		/// <summary>
		/// Creates the dimension and all its elements in a single post. If the dimension already
		/// exists, the method does not return early and ends in the ArgumentException below.
		/// </summary>
		public void AddDimension(string dimensionName, List<IElement> elements)
		{
			if (_connection != null && elements != null)
			{
				// Duplicates are detected by element Name only, with the same distinct-count test
				// as the string overload.
				if (elements.Select(e => e.Name).Distinct().Count() < elements.Count)
				{
					throw new ArgumentException("Cannot use the same element more than once in a dimension.");
				}

				if (!Exists(dimensionName))
				{
					var dimensionTask =
						RESTFactory.RunSinglePostQuery<Tuple<string, List<IElement>>, DimensionCreateWithElementsPostTask>(_connection, requestLabel: "DimensionCreateWithElements", escapedResourcePath: "Dimensions",
							requestValue: new Tuple<string, List<IElement>>(dimensionName, elements))
							.ConfigureAwait(false).GetAwaiter().GetResult();
					RESTTools.CheckForAndThrowRestResponseException(dimensionTask);
					Refresh();
					return;
				}
			}

			// Reached for a null connection, null elements or an existing dimension.
			throw new ArgumentException("One or more parameters needed to create the dimension are invalid.");
		}

		/// <summary>
		/// Adds one element to the dimension-named hierarchy. The dimension must exist and the
		/// element must not, and each of those checks is a server call.
		/// </summary>
		public void AddElement(string dimensionName, string elementName, ElementType elementType)
		{
			if (_connection != null && dimensionName != null && elementName != null)
			{
				if (!Exists(dimensionName))
				{
					throw new ArgumentException("The specified dimension does not exist.", nameof(dimensionName));
				}

				// Any name the existence check reports as found blocks the add.
				if (MemberExists(dimensionName, elementName))
				{
					throw new ArgumentException("The specified element name already exists.", nameof(elementName));
				}

				var bindResourcePath = "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) + "')/Hierarchies('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) +
				                       "')/tm1.SetElement";
				var responseTask =
					RESTFactory.RunSinglePostQuery<IElement, ElementAddPostTask>(_connection, requestLabel: "ElementAdd", escapedResourcePath: bindResourcePath, requestValue: new Element(elementName, 0, 0, elementType, null, null, null))
						.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(responseTask);
			}
			else
			{
				throw new ArgumentException("One or more parameters needed to add the element are invalid.");
			}
		}

		/// <summary>
		/// Deletes one element from the dimension-named hierarchy. A missing dimension throws,
		/// while a missing element is a silent no-op.
		/// </summary>
		public void DeleteElement(string dimensionName, string elementName)
		{
			if (_connection != null && dimensionName != null && elementName != null)
			{
				if (!Exists(dimensionName))
				{
					throw new ArgumentException("The specified dimension does not exist.", nameof(dimensionName));
				}

				if (!MemberExists(dimensionName, elementName))
				{
					// Ignore deletion request if element doesn't exist
					return;
				}

				var deleteResourcePath = "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) + "')/Hierarchies('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) +
				                         "')/Elements('" + RESTTools.EncodeEntityNameForUrlString(elementName) + "')";
				var objectDeleteTask = RESTFactory.RunSingleDeleteQuery<ObjectDeleteTask>(_connection, requestLabel: "ElementDelete", escapedResourcePath: deleteResourcePath)
					.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(objectDeleteTask);
			}
			else
			{
				throw new ArgumentException("One or more parameters needed to delete the element are invalid.");
			}
		}

		/// <summary>
		/// Adds child under parent with the given weight, which defaults to 1.0. All checks run
		/// first: the dimension, the parent and the child must exist, and the child must not
		/// already be under the parent.
		/// </summary>
		public void AddRollup(string dimensionName, string parentElementName, string childElementName, double weight = 1.0)
		{
			if (_connection != null && dimensionName != null && parentElementName != null && childElementName != null)
			{
				if (!Exists(dimensionName))
				{
					throw new ArgumentException("The specified dimension does not exist.", nameof(dimensionName));
				}

				if (!MemberExists(dimensionName, parentElementName))
				{
					throw new ArgumentException("The specified parent element must already exist.", nameof(parentElementName));
				}

				if (!MemberExists(dimensionName, childElementName))
				{
					throw new ArgumentException("The specified child element must already exist.", nameof(childElementName));
				}

				// Arguments are passed child first, matching MemberExistsAsChild's parameter
				// order.
				if (MemberExistsAsChild(dimensionName, childElementName, parentElementName))
				{
					throw new ArgumentException("The specified child element already exists in the parent rollup.", nameof(childElementName));
				}

				var bindResourcePath = "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) + "')/Hierarchies('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) +
				                       "')/Elements('" + RESTTools.EncodeEntityNameForUrlString(parentElementName) + "')/tm1.SetComponent";
				// Posts to the parent element's SetComponent action. The tuple carries the
				// dimension name twice, as dimension and hierarchy, plus the new edge.
				var responseTask =
					RESTFactory.RunSinglePostQuery<Tuple<string, string, IEdge>, HierarchyEdgeAddPostTask>(_connection, requestLabel: "RollupAdd", escapedResourcePath: bindResourcePath, requestValue: new Tuple<string, string, IEdge>(dimensionName, dimensionName, new Edge(parentElementName, childElementName, weight)))
						.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(responseTask);
			}
			else
			{
				throw new ArgumentException("One or more parameters needed to add the rollup are invalid.");
			}
		}

		/// <summary>
		/// Removes the parent-child edge. The dimension and both elements must exist, while an
		/// absent edge is ignored.
		/// </summary>
		public void DeleteFromRollup(string dimensionName, string parentElementName, string childElementName)
		{
			if (_connection != null && dimensionName != null && parentElementName != null && childElementName != null)
			{
				if (!Exists(dimensionName))
				{
					throw new ArgumentException("The specified dimension does not exist.", nameof(dimensionName));
				}

				if (!MemberExists(dimensionName, parentElementName))
				{
					throw new ArgumentException("The specified parent element must already exist.", nameof(parentElementName));
				}

				if (!MemberExists(dimensionName, childElementName))
				{
					throw new ArgumentException("The specified child element must already exist.", nameof(childElementName));
				}

				if (!MemberExistsAsChild(dimensionName, childElementName, parentElementName))
				{
					// Ignore deletion request of rollup doesn't exist
					return;
				}

				var deleteResourcePath = "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) + "')/Hierarchies('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) +
				                         "')/Edges(ParentName='" + RESTTools.EncodeEntityNameForUrlString(parentElementName) + "',ComponentName='" + RESTTools.EncodeEntityNameForUrlString(childElementName) + "')";
				var objectDeleteTask = RESTFactory.RunSingleDeleteQuery<ObjectDeleteTask>(_connection, requestLabel: "RollupDelete", escapedResourcePath: deleteResourcePath)
					.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(objectDeleteTask);
			}
			else
			{
				throw new ArgumentException("One or more parameters needed to delete the rollup are invalid.");
			}
		}

		/// <summary>
		/// Creates a public or private subset and returns the server's parsed copy. A null
		/// hierarchyName means the dimension-named hierarchy, but an empty string is passed through
		/// unchanged.
		/// </summary>
		public ISubset AddSubset(string dimensionName, string hierarchyName, string subsetName, string expression = null, string alias = null, bool expandAbove = false, bool isPublic = true)
		{
			if (_connection != null)
			{
				// The path and select list are built before validation; ExpandAbove is only
				// requested when the server version is at or above ProductVersion_PA_2_0_4.
				string escapedResourcePath = "Dimensions('" + RESTTools.EncodeEntityNameForUrlString(dimensionName) + "')/Hierarchies('" +
				                             RESTTools.EncodeEntityNameForUrlString(hierarchyName ?? dimensionName) + "')/" + (isPublic ? "" : "Private") + "Subsets" +
				                             "?$select=Name,UniqueName,Expression,Alias" +
				                             (_serverVersion.CompareTo(RESTConstants.ProductVersion_PA_2_0_4) >= 0 ? ",ExpandAbove" : "");

				var comparer = new CaseAndSpaceInsensitiveComparer();
				// A blank name or one that the comparer matches with "All" is refused before any
				// request is made.
				if (string.IsNullOrWhiteSpace(subsetName) || comparer.Equals("All", subsetName))
				{
					throw new ArgumentException(
						"The specified subset name is blank or a reserved word.");
				}

				// The existence check looks in the same public or private collection the subset
				// would be created in.
				if (SubsetExists(dimensionName, hierarchyName ?? dimensionName, subsetName, isPublic))
				{
					throw new ObjectAlreadyExistsException(
						$"A {(isPublic ? "public" : "private")} subset with the name '{subsetName}' already exists in '[{dimensionName}].[{(hierarchyName ?? dimensionName)}]'.");
				}

				// The unique name has the form [dim][hier].[subset]. For dimension "Region", no
				// hierarchy and subset "Top", it becomes [Region][Region].[Top]. The server
				// version travels with the subset in the request value.
				var responseTask =
					RESTFactory.RunSinglePostQuery<Tuple<ISubset, Version>, SubsetAddPostTask>(_connection, requestLabel: "SubsetAdd", escapedResourcePath: escapedResourcePath, requestValue: new Tuple<ISubset, Version>(new Subset(subsetName, $"[{dimensionName}][{(hierarchyName ?? dimensionName)}].[{subsetName}]", alias, expression, isPublic ? SubsetType.Public : SubsetType.Private, expandAbove, 0, null), _serverVersion))
						.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(responseTask);
				return responseTask.ParsedResponseValue;
			}

			throw new RESTNotLoggedInException();
		}

		/// <summary>
		/// Adds an element attribute of the given type and returns the parsed definition. The
		/// dimension must exist, because GetElementAttributeDefinitions throws otherwise.
		/// </summary>
		public IAttributeDefinition AddMemberAttribute(string dimensionName, string hierarchyName, string attributeName, AttributeType type)
		{
			if (_connection != null)
			{
				var resourcePath = $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(hierarchyName ?? dimensionName)}')/ElementAttributes";

				if (string.IsNullOrWhiteSpace(attributeName))
				{
					throw new ArgumentException(
						"The specified attribute name cannot be null or whitespace.");
				}

				// The duplicate test uses exact, case-sensitive string equality on the attribute
				// names.
				if (GetElementAttributeDefinitions(dimensionName, hierarchyName).Any(attr => attr.Name == attributeName))
				{
					throw new ObjectAlreadyExistsException(
						$"An element attribute with the name '{attributeName}' already exists in '[{dimensionName}].[{(hierarchyName ?? dimensionName)}]'.");
				}

				var responseTask = RESTFactory.RunSinglePostQuery<IAttributeDefinition, AttributeAddPostTask>(_connection,
					requestLabel: "ElementAttributeAdd", escapedResourcePath: resourcePath, requestValue: new AttributeDefinition(attributeName, type))
					.ConfigureAwait(false).GetAwaiter().GetResult();
				RESTTools.CheckForAndThrowRestResponseException(responseTask);
				return responseTask.ParsedResponseValue;
			}

			throw new RESTNotLoggedInException();
		}

		/// <summary>
		/// Drops both cached values so the next Count, indexer or enumeration refetches from the
		/// server.
		/// </summary>
		public void Refresh()
		{
			_count = null;
			_items = null;
		}

		#endregion

		#region Disposal Methods

		/// <summary>
		/// Single lock shared by the count cache, the list cache and Dispose.
		/// </summary>
		private readonly object _lock = new object();
		private bool _disposed;

        /// <summary>
        /// Loads every dimension name and wraps each in a Dimension object. Callers already hold
        /// _lock; C# lock is re-entrant for the same thread, so the nested lock does not block.
        /// </summary>
        private void PopulateDimensions()
        {
            lock (_lock)
            {
                // Skips loading only when both the count and the list are cached; a count fetched
                // alone by Count does not count as loaded.
                if (_count.HasValue && _items != null)
                {
                    return;
                }


	            // Empty defaults are set before the request, so a failed or skipped request leaves
	            // an empty cached list with count 0, not null. That empty cache stays in place
	            // until Refresh.
	            _count = 0;
	            _items = new List<Dimension>();

                if (_connection != null)
                {
                    var responseTask =
                        RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(_connection,
                            requestLabel: "DimensionsList",
                            escapedResourcePath: "Dimensions?$select=Name")
                            .ConfigureAwait(false).GetAwaiter().GetResult();
                    // Only a validated, parsed response replaces the defaults; a null list from
                    // the server also ends as an empty list.
                    if (responseTask != null && responseTask.ValidateTask() && responseTask.ResponseParseException == null)
                    {
	                    var responseValue = responseTask.ParsedResponseValue;
                        if (responseValue == null)
                        {
                            _items = new List<Dimension>();
                        }
                        else
                        {
                            _items = new List<Dimension>(responseValue.Count);

                            foreach (string dimensionName in responseValue)
                            {
                                _items.Add(new Dimension(_connection, dimensionName));
                            }
                        }

                        // The count becomes the list size, replacing any value fetched earlier
                        // with $count.
                        _count = (uint)_items.Count;
                    }

                    // The response task is disposed whether or not it succeeded.
                    responseTask?.Dispose();
                }
            }
        }

		/// <summary>
		/// Only sets the disposed flag, under the lock; repeated calls have no further effect.
		/// </summary>
		public void Dispose()
		{
			lock (_lock)
			{
				if (!_disposed)
				{
					_disposed = true;
				}
			}
		}
        #endregion
	}
}
