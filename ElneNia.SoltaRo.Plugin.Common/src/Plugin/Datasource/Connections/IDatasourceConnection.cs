using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections;

/// <summary>
/// Represents a datasource connection.
/// </summary>
public interface IDatasourceConnection: ISerializableType
{
    /// <summary>
    /// Gets or sets the ID of the datasource connection.
    /// </summary>
    string Id { get; set; }
    /// <summary>
    /// Gets or sets the friendly name of the datasource connection.
    /// </summary>
    string FriendlyName { get; set; }
    /// <summary>
    /// Gets the type name of the datasource connection.
    /// </summary>
    string ConnectionTypeName { get; }
    /// <summary>
    /// Gets or sets a value indicating whether the datasource connection is enabled.
    /// </summary>
    bool Enabled { get; set; }
    /// <summary>
    /// Gets or sets the metadata of the datasource connection.
    /// </summary>
    Dictionary<string, string> Metadata { get; set; }
    /// <summary>
    /// Gets a metadata property value with the specified name.
    /// </summary>
    /// <param name="name">The name of the metadata property.</param>
    /// <param name="defaultValue">The default value if the property is not found.</param>
    /// <returns>The value of the metadata property.</returns>
    bool GetMetadataProperty(string name, bool defaultValue);
    /// <summary>
    /// Gets a metadata property value with the specified name.
    /// </summary>
    /// <param name="name">The name of the metadata property.</param>
    /// <param name="defaultValue">The default value if the property is not found.</param>
    /// <returns>The value of the metadata property.</returns>
    string GetMetadataProperty(string name, string defaultValue);
    /// <summary>
    /// Gets a metadata property value with the specified name.
    /// </summary>
    /// <param name="name">The name of the metadata property.</param>
    /// <param name="defaultValue">The default value if the property is not found.</param>
    /// <returns>The value of the metadata property.</returns>
    int GetMetadataProperty(string name, int defaultValue);
    /// <summary>
    /// Sets a metadata property with the specified name and value.
    /// </summary>
    /// <param name="name">The name of the metadata property.</param>
    /// <param name="value">The value of the metadata property.</param>
    void SetMetadataProperty(string name, object value);
    /// <summary>
    /// Determines whether the datasource connection is valid.
    /// </summary>
    /// <returns><c>true</c> if the datasource connection is valid; otherwise, <c>false</c>.</returns>
    bool GetIsValid();
    /// <summary>
    /// Gets the short description of the datasource connection.
    /// </summary>
    /// <returns>The short description of the datasource connection.</returns>
    string GetShortDescription();
    /// <summary>
    /// Tests the datasource connection.
    /// </summary>
    /// <param name="logger">The logger used for testing.</param>
    /// <param name="harLoggingFactory">The HAR logging factory used for testing.</param>
    /// <returns>A task that represents the asynchronous test operation.</returns>
    Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory);
    /// <summary>
    /// Checks if the datasource connection is valid and throws an exception if not.
    /// </summary>
    void CheckThrowValid();
}
