/*
 * Defines the saved job and a job parameter that carries both a value model and legacy string
 * fields, with a one-way migration from the legacy fields to the model.
 */
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.ParameterTypes;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq.Expressions;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel
{
    public class SaveJobModel
    {
        public string Name { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new job shows 0 JobSteps in ToString.
        /// </summary>
        public List<SaveJobStepModel> JobSteps { get; set; } = new List<SaveJobStepModel>();

        public override string ToString()
        {
            return $"{Name} - {JobSteps.Count} JobSteps";
        }
    }
    public class SaveJobParameterModel
    {
        public string ParameterName { get; set; }

        public ISaveParameterValueModel ValueModel { get; set; }

        [Obsolete]
        public string ParameterValue { get; set; }
        [Obsolete]
        public ParameterType? ParameterType { get; set; }

        public bool CycleOnJob { get; set; }

        public bool Collate { get; set; }

        /// <summary>
        /// Builds a ValueModel from the legacy fields only when none exists, with a missing type
        /// taken as None and a missing value as an empty string. The legacy fields are then cleared
        /// and marked Obsolete in every case, so a repeat call changes nothing further and
        /// UpdateParameterType returns Obsolete unchanged.
        /// </summary>
        public void UpgradeParameterModel()
        {
            if (ValueModel == null)
            {
                ValueModel = SaveParameterValueModelFactory.CreateInstance(ParameterName, ParameterType ?? Types.ParameterType.None, ParameterValue ?? string.Empty);
            }
            ParameterValue = null;
            ParameterType = Types.ParameterType.Obsolete;
        }

        public override string ToString()
        {
            return ParameterName + " - " +
                (ValueModel is not null ? ValueModel.GetType().Name : ParameterType.ToString());
        }
    }
}
