namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;

using Aspose.Cells;
using Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;

/// <summary>
/// Responsible for making calculations and enteries on the workbook
/// and custom output properties.
/// </summary>
public abstract class BaseCalculationService : IDatasourceCalculationService
{
    // Exposed for custom services to register own functions on instance.
    protected readonly IEvaluatorService _evaluatorService;
    
    /// <summary>Registers objects on the workbook evaluator.</summary>
    public abstract void RegisterCustomFormulas();

    /// <summary>
    /// Processes the input on the workbook.
    /// </summary>
    /// <param name="workbook">The Aspose workbook object</param>
    /// <param name="reportLogger">An archive report logger.</param>
    /// <param name="cancellationToken">The cancellation token..</param>
    public abstract IDatasourceCalculateResult ProcessInput(Workbook workbook, 
        IArchiveLogger? reportLogger, CancellationToken cancellationToken);

    /// <param name="workbook">The Aspose workbook object.</param>
    /// <param name="reportLogger">An archive report logger.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public abstract Task<IDatasourceCalculateResult> Calculate(Workbook workbook,
        IArchiveLogger? reportLogger, CancellationToken cancellationToken);

    /// <summary>Emited when a recalc on the workbook is required.</summary>
    public event Action<Workbook, bool>? OnRecalculateRequested;
        
    /// <summary>
    /// Gets the preferred order of this service.
    /// </summary>
    public int PreferredOrder { get; }
    
    /// <summary>Gets the progress.</summary> /// <remarks>0 processing, 100 complete, -1 N/A.</remarks>
    public int StifleProgress { get; protected set; }
    /// <summary>The number of items to process.</summary>
    public int DataPointsTotal { get; protected set; }
    /// <summary>Gets the number of items processed.</summary>
    public int DataPointsProcessed { get; protected set; }
    
    /// <summary>A constructor used by server implementation.</summary>
    protected BaseCalculationService(IEvaluatorService evaluatorService, int preferredOrder)
    {
        _evaluatorService = evaluatorService;
        // Minus one means progress is not applicable until a subclass starts processing.
        StifleProgress = -1;
        PreferredOrder = preferredOrder;
    }
    
    /// <summary>
    /// Raise the RecalculateRequested event to force a workbook recalc.
    /// </summary>
    /// <param name="workbook">The Aspose workbook object.</param>
    protected void RecalculateFormulas(Workbook workbook)
    {
        // The flag passed is always true; nothing happens when no handler has subscribed.
        OnRecalculateRequested?.Invoke(workbook, true);
    }
}
