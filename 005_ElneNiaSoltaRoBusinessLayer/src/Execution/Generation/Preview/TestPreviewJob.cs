using System;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;

/// <summary>
/// One runtime job of a job's test preview, with the debug flags it was created with.
/// </summary>
public class TestPreviewJob : IDisposable
{
    public RuntimeJobV5 RuntimeJob { get; private set; }
    public bool DebugVerbose { get; }
    public bool DebugTrace { get; }
    protected ILogger Logger { get; }

    /// <summary>
    /// Raised when the preview job's progress changes.
    /// </summary>
    public event Action OnUpdate;

    public TestPreviewJob(RuntimeJobV5 runtimeJob, bool debugVerbose, bool debugTrace, ILogger logger)
    {
        RuntimeJob = runtimeJob;
        DebugVerbose = debugVerbose;
        DebugTrace = debugTrace;
        Logger = logger;
    }

    public void Dispose()
    {
        OnUpdate = null;
        RuntimeJob = null;
    }
}
