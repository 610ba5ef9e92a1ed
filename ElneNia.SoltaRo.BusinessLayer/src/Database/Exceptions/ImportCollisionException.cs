using System;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Exceptions;

/// <summary>
/// Represents an exception that occurs during the import process when a collision is detected
/// with existing data in the system. Stores details about the import model and the nature
/// of the collision, including conflicting jobs and folders.
/// </summary>
public class ImportCollisionException : Exception
{
    /// <summary>
    /// Represents the details of a migration model used during the import process.
    /// Designed to encapsulate essential information about the structure, data, or state
    /// of a migration that is required to be imported, potentially resulting in collision
    /// handling or operational adjustments.
    /// </summary>
    public MigrationModelRw ImportMigrationModel { get; }
    
    /// <summary>
    /// Indicates the number of jobs that are conflicting during
    /// an import process due to insufficient or duplicated information.
    /// </summary>
    public int CollisionJobs { get; }

    /// <summary>
    /// Gets the number of folders that are in conflict with the existing
    /// navigation and import data during the import process.
    /// </summary>
    public int CollisionFolders { get; }
    
    /// <summary>
    /// The message is built from the two counts alone, e.g. 3 and 1 give "3 jobs and 1 folders in
    /// import conflict with existing navigation."; the import model is kept so a caller can decide
    /// how to resolve the conflict.
    /// </summary>
    public ImportCollisionException(
        MigrationModelRw importMigrationModel,
        int collisionJobs,
        int collisionFolders) :
        base($"{collisionJobs} jobs and {collisionFolders} folders in import conflict with existing navigation.")
    {
        ImportMigrationModel = importMigrationModel;
        CollisionJobs = collisionJobs;
        CollisionFolders = collisionFolders;
    }
}
