/*
 * Rebuilds a backup of jobs, reports, parameters and recipients from a zip archive and migrates
 * older saved data into the current shape. LoadFromZip reads four JSON entries, rejects the
 * archive if any is missing or empty, deserializes each with the shared known-types settings and
 * then runs RunUpgradeSteps. The upgrade steps change the loaded lists in place, and their fixed
 * order matters. Parameter types are resolved before they are folded into value models, and
 * destination lists are filled before the SharePoint path is split out of the output path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using System.IO.Compression;
using ElneNia.SoltaRo.Plugin.Native.Distribution.FileSystem;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW
{
    /// <summary>
    /// The upgrade steps enumerate Jobs, Reports, Parameters and Recipients directly, so all four
    /// must be set before RunUpgradeSteps is called on its own.
    /// </summary>
    public class ReportWORQSaveModel
    {
        public List<SaveJobModel> Jobs { get; set; }
        public List<SaveReportModel> Reports { get; set; }
        public List<SaveParameterModel> Parameters { get; set; }
        public List<SaveRecipientModel> Recipients { get; set; }
        /// <summary>
        /// Groups is neither read by LoadFromZip nor used by any upgrade step.
        /// </summary>
        public List<string> Groups { get; set; }

        public void LoadFromZip(ZipArchive zip)
        {
            string parametersString = ZipUtils.ZipReadEntry(zip, "parameters.json");
            string reportsString = ZipUtils.ZipReadEntry(zip, "reports.json");
            string jobsString = ZipUtils.ZipReadEntry(zip, "jobs.json");
            string recipientsString = ZipUtils.ZipReadEntry(zip, "recipients.json");

            // All four entries are required, and the check runs before any property is assigned,
            // so a rejected archive leaves the previously loaded lists untouched.
            if (string.IsNullOrEmpty(parametersString) || string.IsNullOrEmpty(reportsString) || string.IsNullOrEmpty(jobsString) || string.IsNullOrEmpty(recipientsString))
            {
                throw new Exception("Invalid backup file");
            }

            this.Parameters = JsonConvert.DeserializeObject<List<SaveParameterModel>>(parametersString, KnownTypesBinder.JsonSettings);
            this.Reports = JsonConvert.DeserializeObject<List<SaveReportModel>>(reportsString, KnownTypesBinder.JsonSettings);
            this.Jobs = JsonConvert.DeserializeObject<List<SaveJobModel>>(jobsString, KnownTypesBinder.JsonSettings);
            this.Recipients = JsonConvert.DeserializeObject<List<SaveRecipientModel>>(recipientsString, KnownTypesBinder.JsonSettings);

            RunUpgradeSteps();
        }

        public void RunUpgradeSteps()
        {
            // Must run first: it resolves the legacy parameter types that
            // UpgradeParameterValuesFromStringsToModels later passes into the value models.
            UpgradeStepForNullParameters();
            UpgradeStepForDestinationTypes();
            // Depends on the previous step having filled DestinationTypes for old jobs that only
            // carried the single DestinationType value.
            UpgradeSplitSharePointDestinationField();
            UpgradeParameterValuesFromStringsToModels();
        }

        private void UpgradeSplitSharePointDestinationField()
        {
            foreach (SaveJobStepModel jobStep in Jobs.SelectMany(x => x.JobSteps).ToList())
            {
                if (jobStep.DestinationTypes.Contains(SharePointDistributor.DistributorID))
                {
                    // The copy happens only while no SharePoint path exists yet, so running the
                    // upgrade again adds no second metadata entry; the settings key is the
                    // property name "SharePointFilePath".
                    if (string.IsNullOrEmpty(jobStep.SharePointFilePath) && !string.IsNullOrEmpty(jobStep.OutputFilePath))
                    {
                        jobStep.SharePointFilePath = jobStep.OutputFilePath;
                        jobStep.DistributorMetadata.Add(new() { Id = SharePointDistributor.DistributorID, Settings = new() { { nameof(jobStep.SharePointFilePath), jobStep.SharePointFilePath } } });
                    }
                }
            }
        }

        private void UpgradeStepForDestinationTypes()
        {
            foreach (SaveJobStepModel jobStep in Jobs.SelectMany(x => x.JobSteps).ToList())
            {
                // Only steps with an empty DestinationTypes list are migrated. FileSystemAndEmail
                // adds both the file share and email IDs, and any value not tested below adds
                // nothing.
                if (!jobStep.DestinationTypes.Any())
                {
                    if (jobStep.DestinationType == global::ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types.JobStepDestinationType.FileSystem || jobStep.DestinationType == global::ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types.JobStepDestinationType.FileSystemAndEmail)
                        jobStep.DestinationTypes.Add(FileShareDistributor.DistributorID);

                    if (jobStep.DestinationType == global::ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types.JobStepDestinationType.Email || jobStep.DestinationType == global::ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types.JobStepDestinationType.FileSystemAndEmail)
                        jobStep.DestinationTypes.Add(EmailDistributor.DistributorID);

                    if (jobStep.DestinationType == global::ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types.JobStepDestinationType.SharePointOffice365)
                        jobStep.DestinationTypes.Add(SharePointDistributor.DistributorID);
                }
            }
        }

        private void UpgradeStepForNullParameters()
        {
            // Only parameters without a ValueModel still hold legacy string data, so only those
            // have their type resolved against the global Parameters list.
            Reports.SelectMany(x => x.Worksheets).SelectMany(x => x.ParameterList).Where(x => x.ValueModel == null).ToList().ForEach(
                x =>
                {
                    x.ParamType = UpdateParameterType(x.Name, x.ParamType, x.ParamValue, Parameters);

                });

            Jobs.SelectMany(x => x.JobSteps).SelectMany(x => x.Parameters).Where(x => x.ValueModel == null).ToList().ForEach(
               x =>
               {
                   x.ParameterType = UpdateParameterType(x.ParameterName, x.ParameterType, x.ParameterValue, Parameters);
               });

            Jobs.SelectMany(x => x.JobSteps).ToList().ForEach(x =>
            {
                // Drops any job-step parameter typed None, for example one with an empty value or
                // a name with no definition, unless it is flagged for collation or cycling.
                x.Parameters.RemoveAll(y => y.ParameterType == ParameterType.None && !y.Collate && !y.CycleOnJob);
            });

            Recipients.SelectMany(x => x.ParameterList).Where(x => x.ValueModel == null).ToList().ForEach(
                x =>
                {
                    x.ParameterType = UpdateParameterType(x.ParameterName, x.ParameterType, x.ParameterValue, Parameters);
                });
            Recipients.ToList().ForEach(x =>
            {
                // Unlike the job-step pass, recipient parameters typed None are removed with no
                // exceptions.
                x.ParameterList.RemoveAll(y => y.ParameterType == ParameterType.None);
            });
        }

        private ParameterType UpdateParameterType(string name, ParameterType? type, string value, List<SaveParameterModel> parameters)
        {
            // Obsolete, which UpgradeParameterModel sets after migrating, and Variable are kept
            // even when the value is empty, because these checks come before the empty-value test.
            if (type == ParameterType.Obsolete) return (ParameterType)type;
            if (type == ParameterType.Variable) return (ParameterType)type;

            // Any other type with an empty value becomes None, which the job-step and recipient
            // passes then use to remove the parameter.
            if (String.IsNullOrEmpty(value))
            {
                return SaveModel.Types.ParameterType.None;
            }

            if (type != null)
            {
                return (SaveModel.Types.ParameterType)type;
            }

            // With no saved type, the first global definition with the same name decides the type;
            // no match gives None.
            var paramInfo = parameters.FirstOrDefault(x => x.Name == name);

            if (paramInfo != null)
            {
                var returnType = paramInfo.ParamType;
                switch (returnType)
                {
                    case SaveModel.Types.ParameterType.MDX:
                    case SaveModel.Types.ParameterType.Subset:

                        // An MDX or Subset definition with a stored value that has no colon is
                        // treated as a plain value. For example, an MDX definition with the value
                        // "North" returns Static, while a value containing ':' keeps MDX.
                        if (!value.Contains(":"))
                            return SaveModel.Types.ParameterType.Static;

                        break;
                    default:
                        break;
                }

                return returnType;
            }

            return SaveModel.Types.ParameterType.None;
        }

        private void UpgradeParameterValuesFromStringsToModels()
        {
            // Every parameter in worksheets, job steps, recipients and the global list is
            // upgraded, including those that already have a ValueModel. The global definitions
            // come last, after UpdateParameterType has finished reading their ParamType.
            Reports.SelectMany(x => x.Worksheets).SelectMany(x => x.ParameterList).ToList().ForEach(
                x =>
                {
                    x.UpgradeParameterModel();
                });

            Jobs.SelectMany(x => x.JobSteps).SelectMany(x => x.Parameters).ToList().ForEach(
                x =>
                {
                    x.UpgradeParameterModel();
                });

            Recipients.SelectMany(x => x.ParameterList).ToList().ForEach(
                x =>
                {
                    x.UpgradeParameterModel();
                });

            Parameters.ToList().ForEach(
                x =>
                {
                    x.UpgradeParameterModel();
                });
        }
    }
}
