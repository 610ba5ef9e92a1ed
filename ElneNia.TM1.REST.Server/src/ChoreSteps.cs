using System;
using System.Collections;
using System.Collections.Generic;
using ElneNia.TM1.REST.Server.RESTUtils;
using ElneNia.TM1.REST.Server.Classes;

namespace ElneNia.TM1.REST.Server
{
    /// <summary>
    /// A memory object mirroring the configuration in one Chore step.
    /// </summary>
    public class ChoreStep : ITrackChanges
    {
        private long _index;
        private readonly List<IProcessParameter> _objectRuntimeParameters;

        /// <summary>
        /// Do not allow unplanned object initialization.
        /// </summary>
        private ChoreStep()
        {
            Changed = false;
        }

        /// <summary>
        /// Initialize Chore step object instance.
        /// </summary>
        internal ChoreStep(long index, ChoreStepType objectType, string objectName, List<IProcessParameter> objectRuntimeParams)
            : this()
        {
            _index = index;
            ObjectType = objectType;
            ObjectName = objectName;
            _objectRuntimeParameters = objectRuntimeParams;
        }

        /// <summary>
        /// Gets or sets index.
        /// </summary>
        public long Index
        {
            get
            {
                return _index;
            }
            set
            {
                // Changed is set only when the value really differs, so assigning the same index
                // leaves the step unchanged.
                if (value != _index)
                {
                    this._index = value;
                    Changed = true;
                }
            }
        }

        /// <summary>
        /// Gets type of the step.
        /// </summary>
        public ChoreStepType ObjectType { get; }

        /// <summary>
        /// Gets step object name (blank if not Process based step).
        /// </summary>
        public string ObjectName { get; }

        /// <summary>
        /// List of <see cref="IProcessParameter"/> for each of the object's parameters.
        /// </summary>
        public IReadOnlyList<IProcessParameter> RuntimeParameters
        {
            // Exposes the constructor's list without copying, so changes to that list by its owner
            // show through here.
            get { return _objectRuntimeParameters; }
        }

        /// <summary>
        /// Determine if anything has changed inside of this object since instantiation.
        /// </summary>
        public bool Changed { get; private set; }
    }

    /// <summary>
    /// All of the configured Chore steps in a chore.
    /// </summary>
    public class ChoreSteps : IDisposable, IEnumerable<ChoreStep>
    {
        private readonly RESTConnection _connection;
        private readonly string _parentChore;
        private bool? _hasUnsupportedStepType;
        private uint? _count;
        private List<ChoreStep> _items;
        private bool _disposed;

        /// <summary>
        /// Invisible constructor for internal use.
        /// </summary>
        private ChoreSteps()
        {
            _disposed = false;
        }

        /// <summary>
        /// Invisible constructor for internal use.
        /// </summary>
        internal ChoreSteps(RESTConnection cachedConnection, string parentChore)
            : this()
        {
            _connection = cachedConnection;
            this._parentChore = parentChore;
        }

        /// <summary>
        /// Quantity of steps within chore.
        /// </summary>
        public uint Count
        {
            get
            {
                // Unlike Chores, this class takes no lock, so concurrent first access can issue
                // duplicate requests.
                if (!_count.HasValue)
                {
                    PopulateChoreSteps();
                }
                return _count.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Determine whether any steps within the chore have a step type that is currently unsupported by this driver.
        /// </summary>
        public bool HasUnsupportedStepType
        {
            get
            {
                // This flag is assigned only when the steps request fails validation, so after a
                // successful load it stays null and each read re-enters PopulateChoreSteps, which
                // returns at once because count and items are cached.
                if (!_hasUnsupportedStepType.HasValue)
                {
                    PopulateChoreSteps();
                }
                // Null reads as false, so a successful load reports no unsupported step types.
                return _hasUnsupportedStepType.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Access <see cref="ChoreStep"/> object from <see cref="ChoreSteps"/> collection by index.
        /// </summary>
        /// <param name="index">ascending order, zero-based.</param>
        public ChoreStep this[int index]
        {
            get
            {
                if (_items == null)
                {
                    PopulateChoreSteps();
                }
                if (_items != null)
                {
                    return _items[index];
                }
                // Unreachable in practice because PopulateChoreSteps always leaves a non-null
                // list; out-of-range indices throw from List<T>.
                throw new ArgumentOutOfRangeException("Chore step not found at index: " + index);
            }
        }

        /// <summary>
        /// Get enumerator object that enables iterating over this collection.
        /// </summary>
        public IEnumerator<ChoreStep> GetEnumerator()
        {
            if (_items == null)
            {
                PopulateChoreSteps();
            }
            return _items.GetEnumerator();
        }

        /// <summary>
        /// Get enumerator object that enables iterating over this collection.
        /// </summary>
        IEnumerator<ChoreStep> IEnumerable<ChoreStep>.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Get enumerator object that enables iterating over this instance.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Refresh information stored inside of the object for the underlying TM1 server object.
        /// </summary>
        public void Refresh()
        {
            _count = null;
            // _hasUnsupportedStepType is not cleared, so a value from an earlier failed load
            // survives a Refresh.
            _items = null;
        }

        /// <summary>
        /// Retrieve chore steps collection by querying TM1 restful web service.
        /// </summary>
        private void PopulateChoreSteps()
        {
            if (_count.HasValue && _items != null)
            {
                return;
            }

            // Reset before the request so failure leaves an empty, non-null list and a cached
            // count of 0 until Refresh.
            _count = 0;
            _items = new List<ChoreStep>(0);
            if (_connection != null)
            {
                // The expand on Process returns each step's process name in the same request.
                using (var stepsTask = RESTFactory.RunSingleGetQuery<ChoreStepListGetTask>(_connection, default(System.Threading.CancellationToken), "ChoreSteps", $"Chores('{RESTTools.EncodeEntityNameForUrlString(_parentChore)}')/Tasks?$expand=Process($select=Name)", RESTCallPreflightCheckLevel.CheckConnectionAndAuth, false, true).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    if (stepsTask != null && stepsTask.ValidateTask() && stepsTask.ResponseParseException == null)
                    {
                        _items = stepsTask.ParsedResponseValue ?? new List<ChoreStep>(0);
                        _count = (uint)_items.Count;
                    }
                    // When validation fails, the task reports whether an unsupported step type was
                    // the cause; the step list stays empty in that case.
                    if (stepsTask != null && !stepsTask.ValidateTask())
                    {
                        _hasUnsupportedStepType = stepsTask.HasUnsupportedStepType;
                    }
                }
            }
        }

        /// <summary>
        /// Dispose object.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
    }
}
