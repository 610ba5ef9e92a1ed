using ElneNia.SoltaRo.BusinessLayer.Execution.Tokenizer;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class JobEngineTests
{
    [Fact]
    public void SheetTokens_AreReplacedByTheSheetsParameterValues_AndUnknownOnesDropped()
    {
        var replacer = new SheetTokenReplacerV5(new Dictionary<string, string> { ["Region"] = "North", ["Year"] = "2025" }, NullLogger.Instance);

        Assert.Equal("Sales North 2025", replacer.TokenizeText("Sales %param_Region% %param:Year%"));
        Assert.Equal("Sales ", replacer.TokenizeText("Sales %param_Unknown%"));
    }
}
