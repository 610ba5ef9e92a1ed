namespace ElneNia.TM1.REST.Server.Tests;

public class ServerTests : IClassFixture<Tm1Fixture>
{
    private readonly Tm1Fixture _tm1;

    public ServerTests(Tm1Fixture tm1) => _tm1 = tm1;

    [Fact]
    public void ConnectsWithBasicAndListsCubesAndDimensions()
    {
        var server = _tm1.Connect();
        Assert.True(server.Connected);
        Assert.Equal(new[] { "Sales" }, server.GetCubeList());
        Assert.Equal(new[] { "Region", "Measure" }, server.GetCubeDimensionList("Sales"));
        Assert.True(server.Dimensions.Exists("region"));
    }
}
