namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model
{
    /// <summary>
    /// Review state of a submitted input form; None is the default value 0.
    /// </summary>
    public enum InputFormStatusEnum
    {
        None,
        Submitted,
        Rejected,
        Approved,
        SystemRefresh,
        // The timeline's names: a frame still being worked on, and a system refresh frame that takes no action.
        Open = None,
        Inactive = SystemRefresh
    }
}
