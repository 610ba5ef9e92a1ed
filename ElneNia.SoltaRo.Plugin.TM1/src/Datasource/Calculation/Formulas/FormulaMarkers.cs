namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Calculation.Formulas
{
    /// <summary>
    /// A formula that the evaluator computes again on every call instead of answering from its
    /// formula cache.
    /// </summary>
    public interface IVolatileFormula
    {
    }

    /// <summary>
    /// A formula whose result spills from its cell over the cells below or beside it.
    /// </summary>
    public interface ISpillFormula
    {
    }
}
