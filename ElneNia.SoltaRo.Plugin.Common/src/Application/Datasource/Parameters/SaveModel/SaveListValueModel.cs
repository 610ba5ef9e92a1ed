/*
 * Parameter values are stored as single strings. The list and repeater models join their items
 * with semicolons, and the repeater model also records a source parameter and a repeater value.
 * The none model returns an empty string. Each class implements GetValue and has a fixed
 * SerializedName.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel
{
    public class SaveListValueModel : ISaveParameterValueModel, ISerializableType
    {
        public string SerializedName => "SaveListValueModel";
        public List<string> Items { get; set; }

        public SaveListValueModel() { }
        /// <summary>
        /// Splitting on semicolons reverses GetValue, so "a;b" gives ["a","b"]. An empty string
        /// gives one empty item, not an empty list.
        /// </summary>
        public SaveListValueModel(string value)
        {
            Items = value.Split(";").ToList();
        }

        public SaveListValueModel(List<string> items)
        {
            // ToList builds a new list, so later changes to the caller's list do not reach Items.
            Items = items.ToList();
        }

        public string GetValue()
        {
            return string.Join(";", Items);
        }
    }

    public class SaveNoneValueModel : ISaveParameterValueModel, ISerializableType
    {
        public string SerializedName => "SaveNoneValueModel";
        public SaveNoneValueModel() { }
        public string GetValue()
        {
            return "";
        }
    }

    public class SaveRepeaterListValueModel : ISaveParameterValueModel, ISerializableType
    {
        public string SerializedName => "SaveRepeaterListValueModel";
        public List<string> Items { get; set; }
        public string SourceParameter { get; set; }
        public string RepeaterValue { get; set; }

        public SaveRepeaterListValueModel() { }
        public string GetValue()
        {
            return string.Join(";", Items);
        }
    }
}
