/*
 * Declares an empty _Imports class whose protected Execute method does nothing.
 */
using Microsoft.AspNetCore.Components;
namespace ElneNia.SoltaRo.Plugin.SQL
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
