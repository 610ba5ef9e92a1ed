namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity;

/// <summary>
/// Indicates the roll-up status of a set of a project's data collection tasks.
/// </summary>
public enum DataCollectionActivityModelStatusEnum
{
    /// <summary>
    /// The none
    /// </summary>
    None,
    /// <summary>
    /// Successful ..
    /// </summary>
    Success,
    /// <summary>
    /// There are warnings ..
    /// </summary>
    Warnings,
    /// <summary>
    /// There are errors ..
    /// </summary>
    Error
}
