/*
 * Checks that every custom function call in a workbook reaches its own formula object during a
 * recalculation started by a calculation service, and that the object records its result, error
 * state and invalid references. The service's Calculate only calls RecalculateFormulas. TestEngine
 * is reached only through the handler the test attaches to OnRecalculateRequested, so that handler
 * must be attached before Calculate runs. TestEngine keeps every request it builds, and the
 * assertions then look the requests up by cell address.
 */
using Aspose.Cells;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Utils;

namespace ElneNia.SoltaRo.Plugin.Common.Tests;

public class FormulaEngineTests
{
    /// <summary>=TESTADD(a, b): the sum of two numbers.</summary>
    private class TestAddFormula : FormulaRequest
    {
        /// <summary>
        /// ParseParameters stores the operands and Evaluate only reads them, so ParseParameters
        /// must run first.
        /// </summary>
        private double _a, _b;
        public override string FormulaNames => "TESTADD";

        public override void ParseParameters(List<object> parameters)
        {
            // With fewer than two arguments this throws. TestEngine catches the exception and
            // records it as the request's error, which is how B2 (=TESTADD(A1)) ends up as
            // CELL_VALERR.
            CheckForTooFewParametersAndThrowException(2, parameters.Count);
            // The values arrive here already resolved to literals, so the reference A1 becomes 40
            // and converts to 40.0.
            _a = Convert.ToDouble(parameters[0]);
            _b = Convert.ToDouble(parameters[1]);
        }

        /// <summary>
        /// For B1, =TESTADD(A1,2) gives 40 + 2 = 42, the value asserted on the cell.
        /// </summary>
        public override void Evaluate() => SetValue(_a + _b);
    }

    /// <summary>A datasource service whose calculation asks the host to recalculate the workbook.</summary>
    private class TestCalculationService() : BaseCalculationService(null, 100)
    {
        public override void RegisterCustomFormulas() { }
        public override IDatasourceCalculateResult ProcessInput(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken) => new DatasourceCalculateResult();

        public override Task<IDatasourceCalculateResult> Calculate(Workbook workbook, IArchiveLogger reportLogger, CancellationToken cancellationToken)
        {
            // No engine is named here. The recalculation reaches TestEngine only through the
            // handler the test attaches to OnRecalculateRequested.
            RecalculateFormulas(workbook);
            return Task.FromResult<IDatasourceCalculateResult>(new DatasourceCalculateResult());
        }
    }

    /// <summary>The host's part: each custom function call the workbook makes goes to a new formula object.</summary>
    private class TestEngine : AbstractCalculationEngine
    {
        /// <summary>
        /// Holds every request created, failed ones included, in the order Aspose calls Calculate.
        /// The test finds them by Location.Address.
        /// </summary>
        public List<FormulaRequest> Requests { get; } = [];

        public override void Calculate(CalculationData data)
        {
            // The name is cleaned and upper-cased, so the match with TESTADD ignores case. Any
            // other function returns without setting CalculatedValue.
            var name = AsposeUtils.CleanUpElneNiaCustomFunctionName(data.FunctionName).ToUpper();
            if (name != "TESTADD")
                return;
            // raw keeps each argument as Aspose reports it. values turns references into cell
            // contents through GetLiteralValue, so A1 becomes 40 and A2 becomes the text #N/A.
            var raw = Enumerable.Range(0, data.ParamCount).Select(data.GetParamValue).ToList();
            var values = raw.Select(x => AsposeUtils.GetLiteralValue(x, data.Workbook)).ToList();
            var formula = new TestAddFormula();
            // The request is added before loading, so one that later throws is still recorded and
            // can be asserted on.
            Requests.Add(formula);
            try
            {
                // Load receives the raw arguments, their texts, the literal values and the calling
                // cell. The assertions read Location.Address and InvalidReferences from the
                // request afterwards, expecting Sheet1!A2 for B3.
                formula.Load("", name, raw, Enumerable.Range(0, data.ParamCount).Select(data.GetParamText).ToList(), values, data.Cell);
                formula.ParseParameters(values);
                // Evaluate runs only when the loaded request reports CanEvaluate.
                if (formula.CanEvaluate)
                    formula.Evaluate();
            }
            catch (Exception ex)
            {
                // A failure in Load, ParseParameters or Evaluate becomes the request's error
                // instead of stopping the whole workbook calculation.
                formula.SetError(ex);
            }
            // This is written even after an error, so B2 receives CELL_VALERR as its value.
            data.CalculatedValue = formula.Result;
        }
    }

    [Fact]
    public async Task The_formulas_of_a_workbook_are_each_handed_to_their_formula_class()
    {
        // The report as a job loads it from its source file.
        using var source = new MemoryStream();
        // A blank workbook is saved as xlsx and read back through AsposeUtils.LoadWorkbook, the
        // path a job uses to load its report.
        new Workbook().Save(source, SaveFormat.Xlsx);
        var workbook = AsposeUtils.LoadWorkbook(source);
        var cells = workbook.Worksheets[0].Cells;
        cells["A1"].PutValue(40);
        cells["A2"].PutValue("#N/A");
        // B1 is a valid call, B2 has one argument too few, and B3 refers to a cell holding #N/A.
        cells["B1"].Formula = "=TESTADD(A1,2)";
        cells["B2"].Formula = "=TESTADD(A1)";
        cells["B3"].Formula = "=TESTADD(A2,1)";
        var engine = new TestEngine();
        var service = new TestCalculationService();
        // This handler connects the service to TestEngine by recalculating with it as the custom
        // engine.
        service.OnRecalculateRequested += (book, _) => book.CalculateFormula(new CalculationOptions { CustomEngine = engine });

        await service.Calculate(workbook, null, CancellationToken.None);

        Assert.Equal(42d, Convert.ToDouble(cells["B1"].Value));
        // Single also proves that each formula cell produced exactly one request.
        var sum = engine.Requests.Single(x => x.Location.Address == "Sheet1!B1");
        Assert.True(sum.IsSuccess);
        Assert.Empty(sum.InvalidReferences);

        var tooFew = engine.Requests.Single(x => x.Location.Address == "Sheet1!B2");
        Assert.True(tooFew.IsError);
        Assert.Equal(FormulaRequest.CELL_VALERR, tooFew.Result);

        var badReference = engine.Requests.Single(x => x.Location.Address == "Sheet1!B3");
        Assert.Equal(["Sheet1!A2"], badReference.InvalidReferences);
        // B3 lists A2 as an invalid reference but is not marked as the root cause of the error.
        Assert.False(badReference.RootCauseError);
    }
}
