/*
 * Returns server names as a list of strings through one method.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API
{
    public interface ITM1ServerListing
    {
        List<string> GetServerList();
    }
}
