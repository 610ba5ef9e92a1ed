/*
 * Defines the root server configuration and the modeling and performance classes beneath it. The
 * constructor creates only Access and Administration, so Modeling and Performance stay null until
 * assigned and callers must check them. Most options in the modeling and performance classes are
 * typed as object, so they accept any value without type checks, and only a few flags are plain
 * bool. Unlike the access and administration classes, none of these classes carry version or
 * setting marker attributes.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class ServerSettings
    {
        public ServerSettings()
        {
            Access = new AccessSettings();
            Administration = new AdministrationSettings();
        }

        /// <summary>
        /// This is not a config setting, but is helpful to know which server this config was built from
        /// </summary>
        public string ServerName { get; set; }

        // Operational sections
        public AccessSettings Access { get; set; }
        public AdministrationSettings Administration { get; set; }
        public ModelingSettings Modeling { get; set; }
        public PerformanceSettings Performance { get; set; }
    }

    /// <summary>
    /// Has no constructor, so all five nested sections and the three object options start null.
    /// </summary>
    public class ModelingSettings
    {
        public object MDXSelectCalculatedMemberInputs { get; set; }
        public object DefaultMeasuresDimension { get; set; }
        public object UserDefinedCalculations { get; set; }
        /// <summary>
        /// One of the few typed options; as a bool it defaults to false rather than null.
        /// </summary>
        public bool EnableNewHierarchyCreation { get; set; }
        public Spreading Spreading { get; set; }
        public TI TI { get; set; }
        public Rules Rules { get; set; }
        public Startup Startup { get; set; }
        public Synchronization Synchronization { get; set; }
    }

    public class Spreading
    {
        public object SpreadingPrecision { get; set; }
        public object ProportionSpreadToZeroCells { get; set; }

    }

    /// <summary>
    /// EnableTIDebugging is the only typed member here; the other three are object and start null.
    /// </summary>
    public class TI
    {
        public object CognosTM1InterfacePath { get; set; }
        public object UseExcelSerialDate { get; set; }
        public object MaximumTILockObjects { get; set; }
        public bool EnableTIDebugging { get; set; }
    }

    public class Rules
    {
        public object AllowSeparateNandCRules { get; set; }
        public object AutomaticallyAddCubeDependencies { get; set; }
        public object RulesOverwriteCellsOnLoad { get; set; }
        public object ForceReevaluationOfFeedersForFedCellsOnDataChange { get; set; }
    }

    /// <summary>
    /// PersistentFeeders is a bool that defaults to false; the other three options are object.
    /// </summary>
    public class Startup
    {
        public bool PersistentFeeders { get; set; }
        public object SkipLoadingAliases { get; set; }
        public object MaximumCubeLoadThreads { get; set; }
        public object LoadPrivateSubsetsOnStartup { get; set; }
    }

    public class Synchronization
    {
        public object SyncUnitSize { get; set; }
        public object MaximumSynchAttempts { get; set; }
    }

    /// <summary>
    /// Has no constructor, so the privilege option and every nested section start null.
    /// </summary>
    public class PerformanceSettings
    {
        public object PrivilegeGenerationOptimization { get; set; }
        public Memory Memory { get; set; }
        public MTQ MTQ { get; set; }
        public Locking Locking { get; set; }
        public Viewcalculation ViewCalculation { get; set; }
        public Stargate Stargate { get; set; }
        public Jobqueuing JobQueuing { get; set; }
    }

    /// <summary>
    /// All seven options are object, so sizes and flags alike are stored untyped, and a reader must
    /// cast or convert them before use.
    /// </summary>
    public class Memory
    {
        public object ApplyMaximumViewSizeToEntireTransaction { get; set; }
        public object DisableMemoryCache { get; set; }
        public object CacheFriendlyMalloc { get; set; }
        public object MaximumViewSizeMB { get; set; }
        public object MaximumUserSandboxSizeMB { get; set; }
        public object MaximumMemoryForSubsetUndoKB { get; set; }
        public object LockPagesInMemory { get; set; }
    }

    /// <summary>
    /// All seven threading options are object-typed and start null, so counts and flags need
    /// conversion when read.
    /// </summary>
    public class MTQ
    {
        public object UseAllThreads { get; set; }
        public object NumberOfThreadsToUse { get; set; }
        public object SingleCellConsolidation { get; set; }
        public object ImmediateCheckForSplit { get; set; }
        public object OperationProgressCheckSkipLoopSize { get; set; }
        public object MTFeeders { get; set; }
        public object MTFeedersAtStartup { get; set; }
    }

}
