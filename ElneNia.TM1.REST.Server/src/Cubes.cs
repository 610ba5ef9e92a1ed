using System;
using System.Collections;
using System.Collections.Generic;
using ElneNia.TM1.REST.Server.RESTUtils;
using System.Linq;

namespace ElneNia.TM1.REST.Server
{
	/// <summary>
	/// Represents the collection of cubes on the TM1 server.
	/// </summary>
	public class Cubes : IDisposable, IEnumerable<Cube>
	{
		/// <summary>
		/// Every server call in this class is skipped when the connection is null, so members then
		/// report zero cubes, an empty list and false.
		/// </summary>
		private readonly RESTConnection _connection;
		private readonly Version _serverVersion;

		/// <summary>
		/// Null means "not fetched yet"; Refresh resets both caches to null so the next read goes
		/// back to the server.
		/// </summary>
		private uint? _count;
		private List<Cube> _items;
		private bool _disposed;
		private object _lock = new();
        private Cubes() {
			_disposed = false;
		}
		/// <summary>
		/// Initializes a new instance of the Cubes class.
		/// </summary>
		/// <param name="cachedConnection">A valid RESTConnection object.</param>
		/// <param name="serverVersion">The version of the TM1 server.</param>
		internal Cubes(RESTConnection cachedConnection, Version serverVersion) : this() {
			_connection = cachedConnection;
			_serverVersion = serverVersion;
		}
		/// <summary>
		/// Gets the total count of cubes on the REST server.
		/// </summary>
		public uint Count {
			get {
				lock (_lock) {
					if (!_count.HasValue) {
						PopulateCubeCount();
					}
					// PopulateCubeCount always sets a value, so zero here means the server call
					// failed or the server reported no cubes.
					return _count.GetValueOrDefault();
				}
			}
		}
		/// <summary>
		/// Gets the cube at the specified index position.
		/// </summary>
		/// <param name="index">The specified index position of the cube from a zero-based list of all cubes.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		public Cube this[int index] {
			get {
				lock (_lock) {
					// PopulateCubes always assigns a list, so the exception below is not reached;
					// a bad index throws from List instead.
					if (_items == null) {
						PopulateCubes();
					}
					if (_items != null) {
						return _items[index];
					}
					throw new ArgumentOutOfRangeException("Cube not found at index: " + index);
				}
			}
		}
		/// <summary>
		/// Gets the cube with the specified name.
		/// </summary>
		/// <param name="name">The name of the cube.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		public Cube this[string name] {
			get {
				lock (_lock) {
					if (_items == null) {
						PopulateCubes();
					}
					if (_items != null) {
						// Matching ignores spaces and letter case on both sides, so "Sales Plan"
						// finds "salesplan". Find returns null rather than throwing when nothing
						// matches.
						return _items.Find(i => (i.Name.StripSpacesFromString().ToLowerInvariant() == name.StripSpacesFromString().ToLowerInvariant()));
					}
					throw new ArgumentOutOfRangeException("Cube not found: " + name);
				}
			}
		}
		/// <summary>
		/// Determines if the specified cube exists.
		/// </summary>
		/// <param name="name">The name of the cube.</param>
		/// <returns>True if the cube exists.</returns>
		public bool Exists(string name) => Exists(name, out _);
		/// <summary>
		/// Determines if the specified cube exists.
		/// </summary>
		/// <param name="name">The name of the cube.</param>
		/// <param name="foundCubeName">If found, this parameter will return the name of the cube.</param>
		/// <returns>True if the cube exists, and the output parameter will be set to the matching cube name. If not, the output parameter will be null.</returns>
		public bool Exists(string name, out string foundCubeName) {
			foundCubeName = null;
			if (_connection != null) {
				// The async query is blocked on synchronously, so this call holds the calling
				// thread until the server answers.
				var response = RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection, cancellationToken: default, taskId: "CubeExists", requestUrl: $"Cubes('{RESTTools.EncodeEntityNameForUrlString(name)}')?$select=Name").ConfigureAwait(false).GetAwaiter().GetResult();
				// A failed request and a missing cube give the same result: false with a null
				// name.
				if (response != null && response.ValidateTask() && response.ResponseParseException == null) {
					foundCubeName = response.ParsedResponseValue;
					return (foundCubeName != null);
				}
			}
			return false;
		}
		/// <summary>
		/// Determines if the specified view exists.
		/// </summary>
		/// <param name="cubeName">The name of the cube on which to search.</param>
		/// <param name="viewName">The name of the view to match.</param>
		/// <param name="publicViews">Specifies whether to search for public or private views. True for public views.</param>
		/// <returns></returns>
		public bool ViewExists(string cubeName, string viewName, bool publicViews = true) => ViewExists(cubeName, viewName, out _, publicViews);
		/// <summary>
		/// Determines if the specified view exists.
		/// </summary>
		/// <param name="cubeName">The name of the cube on which to search.</param>
		/// <param name="viewName">The name of the view to match.</param>
		/// <param name="foundViewName">If found, this parameter will return the name of the view.</param>
		/// <param name="publicViews">Specifies whether to search for public or private views. True for public views.</param>
		/// <returns></returns>
		public bool ViewExists(string cubeName, string viewName, out string foundViewName, bool publicViews = true) {
			foundViewName = null;
			if (_connection != null) {
				var response =
					RESTFactory
						.RunSingleGetQuery<SimpleObjectNameGetTask>(
							_connection,
							preFlightCheckLevel: RESTCallPreflightCheckLevel.CheckConnectionAndAuth,
							cancellationToken: default,
							taskId: "CubeViewExists",
							requestUrl: $"Cubes('{RESTTools.EncodeEntityNameForUrlString(cubeName)}')/{(publicViews ? "" : "Private")}Views('{RESTTools.EncodeEntityNameForUrlString(viewName)}')?$select=Name"
						).ConfigureAwait(false).GetAwaiter().GetResult();
				if (response != null && response.ValidateTask() && response.ResponseParseException == null) {
					foundViewName = response.ParsedResponseValue;
					return (foundViewName != null);
				}
			}
			return false;
		}
		/// <summary>
		/// Adds a new cube.
		/// </summary>
		/// <param name="cubeName"></param>
		/// <param name="dimensionNames"></param>
		public void AddCube(string cubeName, List<string> dimensionNames) {
			// If the cube already exists, or the connection or the list is null, the method throws
			// the ArgumentException below rather than returning quietly.
			if ((_connection != null) && !Exists(cubeName) && (dimensionNames != null)) {
				// The duplicate check is exact and case-sensitive, so names that differ only in
				// case pass here.
				if (dimensionNames.Distinct().Count() < dimensionNames.Count) {
					throw new ArgumentException("Cannot use the same dimension more than once in a cube.");
				}
				// A cube needs between 2 and 256 dimensions; the same limits are checked again
				// when a batch request is built.
				if (dimensionNames.Count > Cube.MaximumDimensions || dimensionNames.Count < 2) {
					throw new ArgumentException("Invalid number of dimensions specified for creating a cube.");
				}
				foreach (var dimensionName in dimensionNames) {
					var response = RESTFactory.RunSingleGetQuery<SimpleObjectNameGetTask>(_connection, cancellationToken: default, taskId: "DimensionExists", requestUrl: $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(dimensionName)}')?$select=Name").ConfigureAwait(false).GetAwaiter().GetResult();
					// A dimension is created only when its lookup fails validation without a parse
					// error and returns no name. A null response skips creation, and the cube POST
					// may then fail.
					if (response != null && !response.ValidateTask() && (response.ResponseParseException == null) && string.IsNullOrWhiteSpace(response.ParsedResponseValue)) {
						//Create new dimension.
						RESTTools.CheckForAndThrowRestResponseException(
							RESTFactory.RunSinglePostQuery<string, DimensionCreatePostTask>(
								_connection,
								cancellationToken: default,
								taskId: "DimensionCreate",
								requestUrl: "Dimensions",
								requestData: dimensionName).ConfigureAwait(false).GetAwaiter().GetResult()
						);
					}
				}
				//Create new cube.
				RESTTools.CheckForAndThrowRestResponseException(
					RESTFactory.RunSinglePostQuery<Tuple<string, List<string>, Version>, CubeCreatePostTask>(
						_connection,
						cancellationToken: default,
						taskId: "CubeCreate",
						requestUrl: "Cubes",
						requestData: new Tuple<string, List<string>, Version>(cubeName, dimensionNames, _serverVersion)).ConfigureAwait(false).GetAwaiter().GetResult()
				);
			} else {
				throw new ArgumentException("One or more parameters needed to create the cube are invalid.");
			}
		}
		/// <summary>
		/// Refreshes the list of objects the next time the enumerator is called.
		/// </summary>
		public void Refresh() {
			// This only clears the caches; it makes no server call and takes no lock.
			_count = null;
			_items = null;
		}
		/// <summary>
		/// Get the total count.
		/// </summary>
		private void PopulateCubeCount() {
			lock (_lock) {
				// This is checked again under the lock because another thread may have filled the
				// count while this one waited.
				if (_count.HasValue) {
					return;
				}
				// Zero is set before the call, so a failed request is cached as zero until Refresh
				// is called.
				_count = 0;
				if (_connection != null) {
					var response = RESTFactory.RunSingleGetQuery<SimpleListCountGetTask>(_connection, cancellationToken: default, taskId: "CubeCount", requestUrl: "Cubes/$count?$format=text/plain").ConfigureAwait(false).GetAwaiter().GetResult();
					if (response != null && response.ValidateTask()) {
						_count = (uint)(((response.ValidateTask()) && (response.ResponseParseException == null)) ? response.ParsedResponseValue.GetValueOrDefault() : 0);
					}
					response?.Dispose();
				}
			}
		}
		/// <summary>
		///Populates the list of cubes from the TM1 server.
		/// </summary>
		private void PopulateCubes() {
			lock (_lock) {
				// The list is refetched unless both caches are set, because Count can fill _count
				// alone.
				if (_count.HasValue && (_items != null)) {
					return;
				}
				// Both caches are reset to empty before the call, so a failed request leaves an
				// empty list and a zero count cached.
				_count = 0;
				_items = new List<Cube>(0);
				if (_connection != null) {
					var response = RESTFactory.RunSingleGetQuery<SimpleObjectNameListGetTask>(_connection, cancellationToken: default, taskId: "CubesList", requestUrl: "Cubes?$select=Name").ConfigureAwait(false).GetAwaiter().GetResult();
					if ((response != null) && (response.ValidateTask()) && (response.ResponseParseException == null)) {
						var cubeNames = response.ParsedResponseValue;
						if (cubeNames == null) {
							_items = new List<Cube>(0);
						} else {
							_items = new List<Cube>(cubeNames.Count);
							foreach (var cubeName in cubeNames) {
								_items.Add(new Cube(_connection, cubeName, _serverVersion));
							}
						}
						// The count is taken from the list just loaded, which keeps Count and the
						// enumerator in agreement.
						_count = (uint)_items.Count;
					}
					response?.Dispose();
				}
			}
		}
		/// <summary>
		/// Returns enumerator object.
		/// </summary>
		/// <returns>Cube enumerator.</returns>
		public IEnumerator<Cube> GetEnumerator() {
			lock (_lock) {
				if (_items == null) {
					PopulateCubes();
				}
				// The enumerator runs over the live list after the lock is released, so a Refresh
				// during enumeration does not affect it. Reloading builds a new list.
				return _items.GetEnumerator();
			}
		}

		IEnumerator<Cube> IEnumerable<Cube>.GetEnumerator() {
			return GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		/// <summary>
		/// Disposes of all relevant resources.
		/// </summary>
		public void Dispose() {
			lock (_lock) {
				if (_disposed) {
					return;
				}
				// Only the flag is set; no member checks it, so the object still works after
				// Dispose.
				_disposed = true;
			}
		}
	}
}
