// Stand-in for Aspose.Cells: the calculation API the callers use: options, a custom engine that is handed each
// function call it claims, the data of that call, and a monitor that can stop the calculation.
namespace Aspose.Cells
{
    public class CalculationOptions
    {
        public bool IgnoreError { get; set; } = true;
        public AbstractCalculationEngine CustomEngine { get; set; }
        public AbstractCalculationMonitor CalculationMonitor { get; set; }
    }

    /// <summary>Gets each function call of a formula before the built-in evaluation; setting CalculatedValue answers it.</summary>
    public abstract class AbstractCalculationEngine
    {
        public virtual bool ProcessBuiltInFunctions => false;
        public abstract void Calculate(CalculationData data);
    }

    public abstract class AbstractCalculationMonitor
    {
        internal string InterruptMessage;
        public virtual void BeforeCalculate(int sheetIndex, int rowIndex, int colIndex) { }
        public virtual void AfterCalculate(int sheetIndex, int rowIndex, int colIndex) { }
        public void Interrupt(string msg) => InterruptMessage = msg ?? "Interrupted";
    }

    public class CalculationCell
    {
        public Worksheet Worksheet { get; internal set; }
        public Cell Cell { get; internal set; }
    }

    public class CalculationData
    {
        private readonly Evaluator _evaluator;
        private readonly Evaluator.Node[] _args;
        private readonly Dictionary<int, object> _values = new();
        internal bool HasValue;
        private object _calculated;

        internal CalculationData(Evaluator evaluator, string name, Evaluator.Node[] args, Cell cell)
        {
            _evaluator = evaluator; FunctionName = name; _args = args; Cell = cell;
        }

        public string FunctionName { get; }
        public Cell Cell { get; }
        public Worksheet Worksheet => Cell?.Worksheet;
        public Workbook Workbook => Cell?.Worksheet.Workbook;
        public int ParamCount => _args.Length;

        public object CalculatedValue
        {
            get => _calculated;
            set { _calculated = value; HasValue = true; }
        }

        /// <summary>A reference gives a ReferredArea, an array constant or array result an object[][], anything else its value.</summary>
        public object GetParamValue(int index)
        {
            if (!_values.TryGetValue(index, out var v)) _values[index] = v = _evaluator.ParamValue(_args[index], Cell);
            return v;
        }

        /// <summary>The argument as written in the formula.</summary>
        public string GetParamText(int index) => _args[index].Text;
        public override string ToString() => $"{FunctionName}({string.Join(",", _args.Select(a => a.Text))})";
    }
}
