using Microsoft.AspNetCore.Mvc.Rendering;
using MudBlazor;
using Newtonsoft.Json;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.Database;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation;
using ElneNia.SoltaRo.BusinessLayer.Execution.Generation.Preview;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;

namespace ElneNia.SoltaRo.WebApp.Services.Editing
{
    /// <summary>
    /// Both methods have empty bodies, so disposing this type releases nothing.
    /// </summary>
    public class JournalEditItem : IDisposable
    {
        public void Dispose()
        {
        }

        private void DisposePreviewJournalEntrys()
        {
        }
    }
}
