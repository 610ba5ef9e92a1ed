/*
 * Tests that ReportWORQSaveModel.LoadFromZip turns a legacy v4 backup zip into current models.
 * Legacy per-step and per-recipient fields become distributor metadata keyed by distributor ID,
 * and report parameters get typed value models. Each test builds the zip in memory with
 * BackupZip.Create, loads it into a fresh model and reads the result, either directly or through
 * the PropertyStorage bags and distributor classes that later code reads it with. A key written
 * under a different name than its reader uses therefore fails here. The last test checks that a
 * zip lacking entries is rejected.
 */
using System.IO.Compression;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW;
using ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Native.Distribution.Slack;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.Email;
using ElneNia.SoltaRo.Plugin.Office365.Distribution.SharePoint;
using ElneNia.SoltaRo.Plugin.Office365.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.BusinessLayer.V4.Tests;

public class BackupLoadTests
{
    [Fact]
    public void Loading_a_backup_upgrades_legacy_fields_to_models_and_distributor_metadata()
    {
        // No replacements are passed, so the zip holds the default entries, whose single job step
        // has DestinationType "Email" and an EmailSubject carrying a %param:Region% token.
        using var zip = new ZipArchive(BackupZip.Create(), ZipArchiveMode.Read);
        var model = new ReportWORQSaveModel();
        model.LoadFromZip(zip);

        var step = model.Jobs.Single().JobSteps.Single();
        // The single legacy DestinationType becomes a one-element list of distributor IDs. The
        // step's EmailSubject moves into that distributor's settings, and loading leaves its
        // %param:Region% token as written.
        Assert.Equal([EmailDistributor.DistributorID], step.DestinationTypes);
        var email = step.DistributorMetadata.Single(x => x.Id == EmailDistributor.DistributorID);
        Assert.Equal("Sales for %param:Region%", email.Settings["EmailSubject"]);

        // The report parameter has no type of its own: it takes the global parameter's type.
        var sheet = model.Reports.Single().Worksheets.Single();
        // "Region:All" splits at its colon into dimension Region and subset All.
        var region = Assert.IsType<SaveSubsetValueModel>(sheet.ParameterList[0].ValueModel);
        Assert.Equal(("Region", "All"), (region.Dimension, region.Subset));
        // The Variable parameter "ChartName:50" splits the same way, into variable type ChartName
        // and image scale 50.
        var chart = Assert.IsType<SaveVariableValueModel>(sheet.ParameterList[1].ValueModel);
        Assert.Equal((ParameterVariableTypeEnum.ChartName, 50), (chart.VariableType, chart.ImageScale));

        // Index 0 is Ann, the first recipient in recipients.json. Her EmailAddress and her
        // Region:North parameter both move onto the recipient model.
        var ann = model.Recipients[0];
        Assert.Equal("ann@example.com", ann.DistributorMetadata.Single().Settings["EmailAddress"]);
        Assert.Equal("North", Assert.IsType<SaveSubsetValueModel>(ann.ParameterList.Single().ValueModel).Subset);
    }

    [Fact]
    public void Legacy_library_path_and_recipient_chat_channel_land_under_the_keys_their_readers_use()
    {
        // Only jobs.json and recipients.json are replaced; parameters.json and reports.json keep
        // their defaults.
        using var zip = new ZipArchive(BackupZip.Create(
            ("jobs.json", """[{"Name":"Lib","JobSteps":[{"Name":"Put","DestinationType":"SharePointOffice365","OutputFilePath":"/sites/fin"}]}]"""),
            ("recipients.json", """[{"Name":"Ann","SlackChannel":"#sales"}]""")), ZipArchiveMode.Read);
        var model = new ReportWORQSaveModel();
        model.LoadFromZip(zip);

        // SetJobStepInfo reads OutputFilePath from the bag, so this passes only if the loader
        // stored the legacy value under the key the distributor itself reads.
        var sharePoint = new SharePointDistributor(null, null);
        sharePoint.SetJobStepInfo(new PropertyStorage(model.Jobs.Single().JobSteps.Single().DistributorMetadata).GetStorageBag(SharePointDistributor.DistributorID));
        Assert.Equal("/sites/fin", sharePoint.OutputFilePath);
        // "SlackChannel" is the Slack contact field that the native plugin lists (address book, contact variables).
        Assert.Equal("#sales", new PropertyStorage(model.Recipients.Single().DistributorMetadata).GetStorageBag(SlackDistributor.DistributorID).GetProperty("SlackChannel", ""));
    }

    [Fact]
    public void A_legacy_recipients_mail_and_library_folder_land_under_the_contact_fields_their_plugin_lists()
    {
        using var zip = new ZipArchive(BackupZip.Create(
            ("recipients.json", """[{"Name":"Ann","EmailAddress":"ann@example.com","SharepointFolder":"/sites/ann"}]""")), ZipArchiveMode.Read);
        var model = new ReportWORQSaveModel();
        model.LoadFromZip(zip);

        var contact = new PropertyStorage(model.Recipients.Single().DistributorMetadata);
        // Single throws unless each Office365 distributor lists exactly one contact field. That
        // field's Id is the key the legacy EmailAddress or SharepointFolder value must be stored
        // under.
        var fields = new Office365FactoryProvider().GetPluginDistributorInfos().ToDictionary(x => x.DistributionId, x => x.Fields.Single().Id);
        Assert.Equal("ann@example.com", contact.GetStorageBag(EmailDistributor.DistributorID).GetProperty(fields[EmailDistributor.DistributorID], ""));
        Assert.Equal("/sites/ann", contact.GetStorageBag(SharePointDistributor.DistributorID).GetProperty(fields[SharePointDistributor.DistributorID], ""));
    }

    [Fact]
    public void A_backup_missing_an_entry_is_refused()
    {
        // The zip is built by hand with only an empty jobs.json, so parameters.json, reports.json
        // and recipients.json are absent.
        var stream = new MemoryStream();
        // leaveOpen is true, so disposing the writing archive finishes the zip without closing the
        // stream the reader opens next.
        using (var create = new ZipArchive(stream, ZipArchiveMode.Create, true)) create.CreateEntry("jobs.json");
        stream.Position = 0;
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);

        // Assert.Throws demands exactly the type Exception; a subclass thrown by LoadFromZip would
        // fail the test.
        Assert.Throws<Exception>(() => new ReportWORQSaveModel().LoadFromZip(zip));
    }
}
