/*
 * Declares a class whose single protected method, Execute, does nothing when called.
 */
namespace ElneNia.SoltaRo.WebApp.UI
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
