/*
 * Manages named global variables and exposes two events, OnChanged and OnListChanged.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Storage.Repositories.Interfaces;

public interface IGlobalVariableRepositoryService
{
    event Action OnChanged;
    event Action OnListChanged;
    List<GlobalVariableItem> GetGlobalVariables();
    void AddGlobalVariable(string name);
    /// <summary>
    /// A variable is renamed and given a new value in one call, found by originalName, while
    /// deletion takes an id.
    /// </summary>
    void UpdateGlobalVariable(string originalName, string newName, string newValue);
    void DeleteGlobalVariable(string id);
    void UpgradeStorage();
}
