/*
 * Checks the plugin factory registry and the JSON settings that TestHost.Start prepares. It
 * verifies which factories are registered and that a job carrying plugin metadata and parameter
 * values round-trips through KnownTypesBinder.JsonSettings. It also covers how unknown or
 * unregistered type names are handled and how saved parameter values become live value models
 * through PluginFactoryService. The registry and the settings are static, so every test depends on
 * the constructor having started the host.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.MetadataRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.Common.Tests;

public class PluginFactoryServiceTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so Start runs before every test. The single
    /// First entry asserted below shows that repeated starts do not register a factory twice.
    /// </summary>
    public PluginFactoryServiceTests() => TestHost.Start();

    [Fact]
    public void Initialize_registers_the_first_plugins_once_and_sets_up_the_binder()
    {
        Assert.Equal(["First"], PluginFactoryService.PluginFactories.Select(x => x.PluginName));
        Assert.NotNull(KnownTypesBinder.JsonSettings);
        Assert.IsType<KnownTypesBinder>(KnownTypesBinder.JsonSettings.SerializationBinder);
    }

    [Fact]
    public void A_job_with_plugin_types_round_trips_through_the_serializer_and_binder()
    {
        var job = new SaveJobModelRw { Id = "job1", Name = "Sales" };
        // GetMetadata<T> both creates and fetches typed metadata. It is filled in before
        // serialising, so its type name must appear in the JSON.
        job.Metadata.GetMetadata<TestPluginMetadata>().Region = "East";
        job.Metadata.GetMetadata<SharedPluginMetadata>().Properties["IsQATestRun"] = "true";
        job.Parameters.Add(new SaveJobParameterModel { Name = "Region", Value = new SaveListValueModel("East;West") });
        var migration = new MigrationModelRw { SaveProjectModels = [job], NavigationModels = [] };

        // With these settings the binder writes short type names, as the $type assertion on
        // TestPluginMetadata shows.
        var json = JsonConvert.SerializeObject(migration, KnownTypesBinder.JsonSettings);
        var copy = JsonConvert.DeserializeObject<MigrationModelRw>(json, KnownTypesBinder.JsonSettings);

        Assert.Contains("\"$type\": \"TestPluginMetadata\"", json);
        var loaded = Assert.IsType<SaveJobModelRw>(Assert.Single(copy.SaveProjectModels));
        Assert.Equal("East", loaded.Metadata.GetMetadata<TestPluginMetadata>().Region);
        // The property was stored as the string true and is read back as a bool through
        // GetProperty, with false as the fallback.
        Assert.True(loaded.Metadata.GetMetadata<SharedPluginMetadata>().GetProperty<bool>("IsQATestRun", false));
        Assert.Equal("East;West", Assert.IsType<SaveListValueModel>(loaded.Parameters.Single().Value).GetValue());
    }

    [Fact]
    public void An_unknown_type_name_reads_as_unknown_and_an_unregistered_type_does_not_write()
    {
        var binder = (KnownTypesBinder)KnownTypesBinder.JsonSettings.SerializationBinder;

        // A name matching no registered type maps to UnknownSerializableType instead of throwing,
        // so JSON naming a type that is no longer registered still loads.
        Assert.Equal(typeof(UnknownSerializableType), binder.BindToType(null, "RemovedPluginMetadata"));
        // Writing is stricter: a type the binder does not know throws
        // JsonSerializationBinderException.
        Assert.Throws<JsonSerializationBinderException>(() => binder.BindToName(typeof(PluginFactoryServiceTests), out _, out _));
    }

    [Fact]
    public async Task A_saved_list_parameter_resolves_its_values_through_the_plugins()
    {
        var value = PluginFactoryService.CreateParameterValueModel(new SaveListValueModel("East;West"));

        Assert.Equal(["East", "West"], await value.GetItems(null));
        // With cycleOnJob set, the description gets a Cycle Job prefix and the items are joined
        // with a semicolon and a space.
        Assert.Equal("Cycle Job: East; West", await value.GetDescription(null, cycleOnJob: true));
        // Cycling yields one single-item value per entry: East;West gives [East] and [West].
        var cycles = await value.GetCycleJobItems(null, []);
        Assert.Equal([["East"], ["West"]], await Task.WhenAll(cycles.Select(x => x.GetItems(null))));

        var exported = await value.GetExportString(null);
        // The export string is split only at its first |, giving the two parts the three-argument
        // CreateParameterValueModel takes.
        var parts = exported.Split('|', 2);
        var imported = PluginFactoryService.CreateParameterValueModel(null, parts[0], parts[1]);
        Assert.Equal(["East", "West"], await imported.GetItems(null));
    }

    [Fact]
    public void A_saved_value_no_plugin_knows_gives_no_value()
    {
        // SaveNoneValueModel maps to NoneValueModel, whose HasValue is false.
        var value = PluginFactoryService.CreateParameterValueModel(new SaveNoneValueModel());

        Assert.IsType<NoneValueModel>(value);
        Assert.False(value.HasValue);
    }
}
