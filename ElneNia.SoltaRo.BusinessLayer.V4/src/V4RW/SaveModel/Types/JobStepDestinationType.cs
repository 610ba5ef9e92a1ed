// ReSharper disable once CheckNamespace
namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;

/// <summary>
/// The single destination a legacy job step had before it kept a list of distributor ids;
/// ReportWORQSaveModel maps it onto DestinationTypes when it loads a backup.
/// </summary>
public enum JobStepDestinationType
{
    FileSystem,
    Email,
    FileSystemAndEmail,
    SharePointOffice365
}
