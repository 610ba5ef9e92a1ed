/*
 * Supplies one contact field as a variable's text value, for both report distribution and
 * data-collection contribution runs. Each processing entry point takes the contact model from its
 * own source and, if one is present, passes it to SetValue. SetValue picks the contact name, a
 * custom field or a distributor property according to FieldType and stores the text in _value.
 * GetValue returns that stored text, so it reflects only processing already done; before any
 * processing, or when no contact was present, it returns the initial empty string.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.Utils.Service;
using ElneNia.Utils.Static;
using System.Linq;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations
{
        public class VariableCodeContact : BaseVariableCode
        {
                /// <summary>
                /// Holds the result of the last SetValue call; it starts empty so an unprocessed
                /// variable yields "".
                /// </summary>
                private string _value = string.Empty;

                public override string SerializedName => nameof(VariableCodeContact);

                public override string GetDisplayName()
                        => "Address Book";
                public override string GetComponentViewType()
                        => "VariableContactEditorView";

                public string FieldType { get; set; }

                public string DistributorId { get; set; }
                public string FieldName { get; set; }

                public string FieldDisplay { get; set; }

                public override string GetDescription()
                {
                        if (string.IsNullOrEmpty(FieldDisplay))
                                return "Select Field";
                        return FieldDisplay;
                }

                /// <summary>
                /// Only FieldName decides this, so a NAME field with an empty FieldName still
                /// counts as unconfigured.
                /// </summary>
                public override bool GetIsConfigured()
                        => !string.IsNullOrEmpty(FieldName);

                public override string GetValue()
                {
                        return _value;
                }

                public override void ProcessForDistribution(
                        RuntimeJobV5 runtimeJob,
                        RuntimeReportV5 runtimeReport,
                        RuntimeWorksheetV5 runtimeWorksheet,
                        StreamFactory streamFactory)
                {
                        // With no contact model on the job, _value keeps whatever text it already
                        // held.
                        if (runtimeJob.SaveContactModel == null)
                        {
                                return;
                        }

                        SetValue(runtimeJob.SaveContactModel);
                }

                public override void ProcessForContribution(IDataCollectionVariableInfo variableInfo)
                {
                        // Same rule as distribution: no contact model leaves _value as it was.
                        if (variableInfo.ContactModel == null)
                        {
                                return;
                        }

                        SetValue(variableInfo.ContactModel);
                }

                /// <summary>
                /// A FieldType other than NAME, CUSTOM or DISTRIBUTOR matches no branch and leaves
                /// _value unchanged.
                /// </summary>
                private void SetValue(ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.SaveContactModel contactModel)
                {
                        if (FieldType == "NAME")
                        {
                                _value = contactModel.Name;
                        }
                        else if (FieldType == "CUSTOM")
                        {
                                // A null CustomFields makes the ?. chain yield null, which ??
                                // turns into ""; a key not present also gives "". ToDictionary
                                // throws if the custom fields repeat a key.
                                _value = contactModel.CustomFields?.ToDictionary(x => x.Key, x => x.Value)
                                        .GetValueOrDefault(FieldName, string.Empty) ?? string.Empty;
                        }
                        else if (FieldType == "DISTRIBUTOR")
                        {
                                // Reads the distributor metadata through PropertyStorage, selects
                                // the bag for DistributorId, then reads FieldName with "" passed
                                // as the fallback.
                                var metadata = new PropertyStorage(contactModel.DistributorMetadata);
                                var container = metadata.GetStorageBag(DistributorId);
                                _value = container.GetProperty(FieldName, "");
                        }
                }
        }
}
