using System.IO.Compression;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Tests;

public class BackupLoadTests
{
    [Fact]
    public void Loading_a_backup_upgrades_legacy_fields_to_models_and_distributor_metadata()
    {
        using var zip = new ZipArchive(BackupZip.Create(), ZipArchiveMode.Read);
        var model = new ReportWORQSaveModel();
        model.LoadFromZip(zip);

        var step = model.Jobs.Single().JobSteps.Single();
        Assert.Equal([EmailDistributor.DistributorID], step.DestinationTypes);
        var email = step.DistributorMetadata.Single(x => x.Id == EmailDistributor.DistributorID);
        Assert.Equal("Sales for %param:Region%", email.Settings["EmailSubject"]);

        // The report parameter has no type of its own: it takes the global parameter's type.
        var sheet = model.Reports.Single().Worksheets.Single();
        var region = Assert.IsType<SaveSubsetValueModel>(sheet.ParameterList[0].ValueModel);
        Assert.Equal(("Region", "All"), (region.Dimension, region.Subset));
        var chart = Assert.IsType<SaveVariableValueModel>(sheet.ParameterList[1].ValueModel);
        Assert.Equal((ParameterVariableTypeEnum.ChartName, 50), (chart.VariableType, chart.ImageScale));

        var ann = model.Recipients[0];
        Assert.Equal("ann@example.com", ann.DistributorMetadata.Single().Settings["EmailAddress"]);
        Assert.Equal("North", Assert.IsType<SaveSubsetValueModel>(ann.ParameterList.Single().ValueModel).Subset);
    }

    [Fact]
    public void A_backup_missing_an_entry_is_refused()
    {
        var stream = new MemoryStream();
        using (var create = new ZipArchive(stream, ZipArchiveMode.Create, true)) create.CreateEntry("jobs.json");
        stream.Position = 0;
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);

        Assert.Throws<Exception>(() => new ReportWORQSaveModel().LoadFromZip(zip));
    }
}
