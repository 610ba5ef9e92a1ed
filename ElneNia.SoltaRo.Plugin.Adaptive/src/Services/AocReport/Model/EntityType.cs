/*
 * Lists entity kinds, with Account through Version numbered 1 to 9. Context is set to 100, which
 * makes Component 101.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public enum EntityType
    {
        None = 0,
        Account,
        AccountAttribute,
        Currency,
        Dimension,
        DimensionAttribute,
        Level,
        LevelAttribute,
        Time,
        Version,
        Context = 100,
        Component,
    }
}
