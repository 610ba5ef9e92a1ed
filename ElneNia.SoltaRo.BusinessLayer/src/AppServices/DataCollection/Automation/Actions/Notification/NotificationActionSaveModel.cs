/*
 * Stored settings of a notification action: which destination types to use, per-distributor
 * metadata bags, recipient filters and the selected input forms. SerializedName and ActionTypeId
 * both return StaticActionTypeId, which ties the serialized type name to the action type. Every
 * list starts empty on a new instance, so code that reads an unconfigured model iterates over
 * nothing instead of meeting null.
 */
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation.Actions.Notification
{

   public class NotificationActionSaveModel : IActionSaveModel, ISerializableType
   {
        public static string StaticActionTypeId = "NotificationAction";

        public string SerializedName
        {
            get { return StaticActionTypeId; }
        }

        public string ActionTypeId
        {
            get { return StaticActionTypeId; }
        }


        public List<string> DestinationTypes { get; set; } = new List<string>();
      
       
        public List<SavePropertyStorageBag> DistributorMetadata { get; set; } = new List<SavePropertyStorageBag>();
      
       

        public List<MessageFilterTypeEnum> RecipientFilters { get; set; } = new List<MessageFilterTypeEnum>();

        public List<string> SelectedInputForms { get; set; } = new List<string>();
      

    }
}
