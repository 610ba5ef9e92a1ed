/*
 * Holds the serializable outcome of a single runtime result: its timing, state, exception texts
 * and output file names. Its StatusFilter reduces Success and HasCalcWarnings to one label.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Results;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Runner.Model;

public class SaveRuntimeJobResult : ISerializableType
{
    public string SerializedName => "SaveRuntimeJobEntry";
    public string Name { get; set; }
    public string NameForLogging { get; set; }
    public string UniqueName { get; set; }
    public string OutputFileName { get; set; }
    public bool Success { get; set; }
    public bool HasCalcWarnings { get; set; }

    public DateTime? StartTime { get; set; }

    public DateTime? EndTime { get; set; }
    public TimeSpan Elapsed { get; set; }

    public JobStepStatusState State { get; set; }
    public string Status { get; set; }

    /// <summary>
    /// Warnings is returned only when Success and HasCalcWarnings are both true.
    /// </summary>
    public string StatusFilter
    {
        get
        {
            // Failure outranks warnings, as in the job-level StatusFilter.
            if (!HasCalcWarnings || !Success)
                return Success ? "Success" : "Failure";
            return "Warnings";
        }
    }

    public bool ExceptionCellTriggered { get; set; }

    public bool HasExceptionCell { get; set; }

    public int Order { get; set; }

    public List<string> Exceptions { get; set; } = new List<string>();

    public List<string> OutputFiles { get; set; } = new List<string>();

    public SaveRuntimeJobResult()
    {
        
    }

    /// <summary>
    /// Sets only the names; Success starts false, so StatusFilter reads Failure until Success is
    /// set.
    /// </summary>
    public SaveRuntimeJobResult(string nameForLogging, string uniqueName)
    {
        NameForLogging = nameForLogging;
        UniqueName = uniqueName;
    }

    /// <summary>
    /// After deserialization, replaces a null OutputFiles or Exceptions with an empty list, so the
    /// non-null default the initializers give also holds for deserialized objects.
    /// </summary>
    [OnDeserialized]
    private void OnDeserializedMethod(StreamingContext context)
    {
        OutputFiles ??= new List<string>();
        Exceptions ??= new List<string>();
    }
}
