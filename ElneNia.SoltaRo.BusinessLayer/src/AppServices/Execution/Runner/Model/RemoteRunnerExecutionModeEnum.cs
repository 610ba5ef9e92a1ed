namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.Model
{
    /// <summary>
    /// None (0) is the default value; the other two select the remote run mode.
    /// </summary>
    public enum RemoteRunnerExecutionModeEnum
    {
        None,
       
        Distribution,

        Writeback,

        // The names the web app's queue consumers use for a whole run.
        OnPremJobRigExecute = Distribution,
        FullRun = Distribution
    }
}
