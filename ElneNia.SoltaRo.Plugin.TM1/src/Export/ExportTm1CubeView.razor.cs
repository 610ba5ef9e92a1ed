/*
 * Blazor code-behind that lets a user pick a TM1 cube from a tree. Stored TM1 connections form the
 * root nodes, and a server's cubes load only when its node is expanded. Choosing a cube records
 * the server and cube and loads that cube's dimensions. ServerName, CubeName, MeasureField and
 * ProportionalWriteback are stored in the StorageBag parameter. OnParametersSetAsync restores a
 * saved choice from there, preselects it in the tree and reloads its dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata;
using ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model;
using ElneNia.SoltaRo.Web.Common.UI.Controls.Treeview;
using ElneNia.SoltaRo.Web.Common.UI.Notification;
using ElneNia.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Export;

public partial class ExportTm1CubeView : ComponentBase
{
    [Inject] private IDatasourceRepositoryService _storedConnectionService { get; set; }
    [Inject] private IUserNotifyService _notificationService { get; set; }
    [Inject] private ICWHarLoggingFactory _harLoggingFactory { get; set; }
    [Inject] private ILogger _logger { get; set; }
    [Inject] private IDatasourceRepositoryService datasourceRepositoryService { get; set; }

    /// <summary>
    /// Every settings property below reads and writes this bag directly, so it must be set before
    /// any of them is used.
    /// </summary>
    [Parameter] public PropertyStorageBag StorageBag { get; set; }
    [Parameter] public List<string> DataModelColumns { get; set; }
    [Parameter] public List<string> DataModelFields { get; set; }

    public bool LoadingVisible { get; set; } = false;

    public List<string> InitialCubeTreeSelection { get; set; }
    public string InitialCubeTreeValue { get; set; }

    /// <summary>
    /// Holds the cube names of the most recently expanded server. Each expansion overwrites it, and
    /// CubeTreeLoadVirtual reads it straight afterwards.
    /// </summary>
    private List<string> _cubeNames;
    private List<string> _dimensionList = new();

    public string MeasureField
    {
        get => StorageBag.GetProperty("MeasureField", "");
        set => StorageBag.SetProperty("MeasureField", value);
    }

    public List<SelectionViewModel> CubeTreeItems { get; set; } = new();

    public string ServerName
    {
        get => StorageBag.GetProperty("ServerName", "");
        set => StorageBag.SetProperty("ServerName", value);
    }

    public string CubeName
    {
        get => StorageBag.GetProperty("CubeName", "");
        set => StorageBag.SetProperty("CubeName", value);
    }

    public bool ProportionalWriteback
    {
        // Stored as the strings "true" and "false". Any other stored value, or no value, reads as
        // false.
        get => StorageBag.GetProperty($"{nameof(ProportionalWriteback)}", "false") == "true";
        set => StorageBag.SetProperty($"{nameof(ProportionalWriteback)}", value ? "true" : "false");
    }

    protected override async Task OnParametersSetAsync()
    {
        try
        {
            LoadingVisible = true;
            // Listing connections and loading dimensions run on a worker thread. Errors raised
            // there are shown through InvokeAsync, so the notification runs on the component's
            // dispatcher.
            await Task.Run(async () =>
            {
                try
                {
                    // Each stored TM1 connection becomes a root node whose Id is its System value.
                    // CubeTreeLoadVirtual later passes that Id back as the connection name.
                    CubeTreeItems = _storedConnectionService
                        .GetConnections<TM1StoredConnection>(true)
                        .Select(x => new SelectionViewModel(x.System, x.FriendlyName, null, false, true,
                            x)).ToList();

                    // With ServerName srv and CubeName Sales, the tree value becomes srv.Sales,
                    // the selection path becomes srv/Sales, and the dimensions of Sales are loaded
                    // again.
                    if (!string.IsNullOrEmpty(ServerName))
                    {
                        InitialCubeTreeValue = $"{ServerName}.{CubeName}";
                        InitialCubeTreeSelection = new List<string> { $"{ServerName}/{CubeName}" };
                        LoadDimensions();
                    }
                }
                catch (Exception ex)
                {
                    await InvokeAsync(() =>
                    {
                        _notificationService.ShowError(
                            new Exception("Error loading parameter value", ex));
                    });
                }
            });
            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            _notificationService.ShowError(e);
        }
        finally
        {
            // Runs whether or not loading failed, so the loading flag is always cleared and the
            // component re-renders.
            LoadingVisible = false;
            await InvokeAsync(StateHasChanged);
        }

        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Opens a new connection on every call, to the server whose node is expanded.
    /// </summary>
    private void LoadCubes(string serverName)
    {
        var server = datasourceRepositoryService.GetConnection<TM1StoredConnection>(serverName)
            .Connect(ConnectionTypeEnum.Parameters, _logger, _harLoggingFactory);
        _cubeNames = server.GetCubeList(true, null);
    }

    private void LoadDimensions()
    {
        var server = datasourceRepositoryService.GetConnection<TM1StoredConnection>(ServerName)
            .Connect(ConnectionTypeEnum.Parameters, _logger, _harLoggingFactory);
        _dimensionList = server.GetCubeDimensionList(CubeName);
    }

    public void CubeTreeSelectionChange(List<SelectionViewModel> selectedItems)
    {
        try
        {
            // An empty or non-selectable selection returns early and leaves the current server and
            // cube unchanged.
            var selectedItem = selectedItems.Where(s => s.IsSelectable).FirstOrDefault();

            if (selectedItem is null)
            {
                return;
            }

            // The parent node's Id is taken as the connection name and the item's own Id as the
            // cube name, which matches how CubeTreeLoadVirtual builds child nodes.
            ServerName = selectedItem.Parent.Id;
            CubeName = selectedItem.Id;
            InitialCubeTreeValue = $"{ServerName}.{CubeName}";
            InitialCubeTreeSelection = new List<string> { $"{ServerName}/{CubeName}" };
            LoadDimensions();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _notificationService.ShowError(ex);
        }
    }

    public void CubeTreeLoadVirtual(SelectionViewModel item)
    {
        _logger.LogDebug($"{nameof(CubeTreeLoadVirtual)} {item.DisplayName}");
        LoadCubes(item.Id);
        // Each cube becomes a child node with its name as both Id and display text and the
        // expanded server node as Parent; CubeTreeSelectionChange uses that Parent to find the
        // server.
        item.Children = _cubeNames.Select(x => new SelectionViewModel(x, x, item, true, false, x)).ToList();
    }
}
