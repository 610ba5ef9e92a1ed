namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model
{
    /// <summary>
    /// Who owns a form or file at a given stage; None is the default value 0.
    /// </summary>
    public enum OwnerTypeEnum
    {
        None,
        Contributor,
        Approver,
        System
    }
}
