/*
 * Get-only contact model and global variables, handed to IVariableCode.ProcessForContribution.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.SoltaRo.Plugin.Common.Application.GlobalVariables;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Variables
{
    public interface IDataCollectionVariableInfo
    {
        SaveContactModel ContactModel { get; }
        List<GlobalVariableItem> GlobalVariables { get; }
    }
}
