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
        System,
        // The web input's views name the same owners under their own words.
        Unknown = None,
        unknown = None,
        Public = None,
        Input = Contributor,
        ClientUser = Contributor,
        contributor = Contributor,
        ClientApprover = Approver,
        approver = Approver
    }
}
