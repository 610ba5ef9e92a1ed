using ElneNia.SoltaRo.BusinessLayer.V4.Database;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Tests;

public class TokenReplacerTests
{
    [Fact]
    public void Each_older_token_is_parsed_into_its_current_type_and_code()
    {
        var text = "%r% %d% %t% %ts% %ts:yyyy% %param:Region% {\"mode\":\"screenshot\",\"range\":\"A1\"} {\"mode\":\"image\"} {\"range\":\"B2\"} {\"mode\":\"other\"}";

        var result = new TokenReplacer().ParseTokens(text);

        // Each identifier left in the text is put back as its type and code.
        var rebuilt = result.Tokens.Aggregate(result.TokenizedText, (t, x) => t.Replace(x.Identifier, $"<{x.Type}|{x.VariableCode}>"));
        Assert.Equal(
            "<contact|{\"field\":\"name\"}> <timestamp|%ts:MM-dd-yyyy%> <timestamp|%ts:HH-mm-ss%> <timestamp|%ts:yyyy-MM-dd HH.mm.ss%> " +
            "<timestamp|%ts:yyyy%> <parameter|%param:Region%> <screenshot|{\"mode\":\"screenshot\",\"range\":\"A1\"}> " +
            "<image|{\"mode\":\"image\"}> <cellvalue|{\"range\":\"B2\"}> {\"mode\":\"other\"}", rebuilt);
        Assert.Equal(text, result.OriginalText);
    }
}
