using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Job;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;
using ElneNia.SoltaRo.BusinessLayer.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;
using System;
using ElneNia.Utils.Static.Logging;
using ElneNia.SoltaRo.WebApp.Services.GlobalSearching;
using ElneNia.SoltaRo.BusinessLayer.Extensions;
using ElneNia.SoltaRo.WebApp.UiComponents.MudBlazorComponents.StatusNotifier.Service;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.ConnectionProviders;
using ElneNia.SoltaRo.Plugin.Common.Application.User.Model;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Rights;

namespace ElneNia.SoltaRo.WebApp.Services.Editing
{
    public partial class UserEditJEService : IUserEditJEService, IBaseUserEditJEService, IDisposable
    {
        /// <summary>
        /// Raised when session state changes, such as the unsaved-changes flag.
        /// </summary>
        public event Action OnPropertiesUpdated;

        /// <summary>
        /// The setter is public with no notification, so whoever changes this value has to raise
        /// OnPropertiesUpdated itself if listeners should refresh.
        /// </summary>
        public bool AnyUnsavedChanges { get; set; }
    }
}
