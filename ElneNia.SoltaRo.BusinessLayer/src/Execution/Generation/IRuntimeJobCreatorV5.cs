/*
 * Asynchronously builds a list of runtime jobs from one job model.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation;

public interface IRuntimeJobCreatorV5
{
    DateTime? OverrideNow { get; set; }
    
    /// <summary>
    /// Only the job model is required; parameter overrides default to null, and the QA-test and
    /// data-collection flags default to false.
    /// </summary>
    Task<List<RuntimeJobV5>> CreateRuntimeJobs(
        JobModelRw jobModelRw,
        List<JobParameterOverrideModel> jobParameterOverrides = null,
        bool isQATestRun = false,
        bool isDataCollection = false);
}
