namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Audit
{
    /// <summary>
    /// Which application writes the audit entries: the web app or the job runner.
    /// </summary>
    public enum ApplicationEnum
    {
        SoltaRo_Web,
        SoltaRo_Runner
    }
}
