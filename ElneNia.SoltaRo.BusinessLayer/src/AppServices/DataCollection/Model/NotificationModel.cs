/*
 * Holds a notification's settings in memory and converts them from and to SaveNotificationModel.
 * Distributor settings live in a PropertyStorage built from the save model's metadata and turned
 * back into save form with GetSaveModel.
 */
using PropertyStorage = ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model;

public class NotificationModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool Enabled { get; set; }
    public List<string> DestinationTypes { get; set; } = new();
    public List<MessageFilterTypeEnum> RecipientFilters { get; set; } = new();
    public PropertyStorage.PropertyStorage DistributorMetadata { get; set; }

    public NotificationModel() { }
    /// <summary>
    /// Creates a new, enabled notification with a fresh id, no destination types and empty
    /// distributor metadata.
    /// </summary>
    public NotificationModel(string name)
    {
        Id = Utility.CreateId();
        Name = name;
        Enabled = true;
        DestinationTypes = new List<string>();
        DistributorMetadata = new PropertyStorage.PropertyStorage(default(List<SavePropertyStorageBag>));
    }

    /// <summary>
    /// RecipientFilters are not read from the save model here, so a loaded notification
    /// has no recipient filters.
    /// </summary>
    public NotificationModel(SaveNotificationModel notificationSaveModel)
    {
        Id = notificationSaveModel.Id;
        Name = notificationSaveModel.Name;
        Enabled = notificationSaveModel.Enabled;
        // ToList copies the list, so later edits here leave the save model unchanged.
        DestinationTypes = notificationSaveModel.DestinationTypes.ToList();
        DistributorMetadata = new PropertyStorage.PropertyStorage(notificationSaveModel.DistributorMetadata);
    }

    /// <summary>
    /// DestinationTypes is copied again on the way out; RecipientFilters is not written, so it does
    /// not survive a save and reload.
    /// </summary>
    public SaveNotificationModel ToSaveModel()
    {
        return new SaveNotificationModel
        {
            Id = Id,
            Name = Name,
            Enabled = Enabled,
            DestinationTypes = DestinationTypes.ToList(),
            DistributorMetadata = DistributorMetadata.GetSaveModel()
        };
    }
}
