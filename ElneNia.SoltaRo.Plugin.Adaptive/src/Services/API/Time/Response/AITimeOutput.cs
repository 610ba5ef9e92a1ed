/*
 * Parses the time element of a time export's output into calendar settings, one stratum chain, an
 * optional initial balance and a tree of periods. CreateInstance returns null for a missing node;
 * otherwise the private constructor reads everything under time. HookupParentPeriodProperty
 * completes the structure in a second pass.
 */
using ElneNia.Utils.Static;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;
public class AITimeOutput
{
    public AITimeOutput()
    {
    }

    private AITimeOutput(XmlNode node)
    {
        this.SeqNo = node.Select("time/@seqNo", -1);
        this.IsCustom = node.Select("time/@isCustom", false);
        this.Q1FirstMonth = node.Select("time/@q1FirstMonth", -1);
        // The lastMonthIsFY attribute is stored as CalendarMatchesFiscalYear. Like IsCustom it
        // falls back to false, while SeqNo and Q1FirstMonth fall back to -1.
        this.CalendarMatchesFiscalYear = node.Select("time/@lastMonthIsFY", false);

        this.Stratum = AIStratum.CreateInstance(node.SelectSingleNode("time/stratum"), 0);
        this.InitialBalance = CreateInitialBalanceInstance(node.SelectSingleNode("time/initial-balance"));
        // Only direct time/period children are selected here, and each is given null as its parent
        // argument.
        this.Periods = node.SelectNodes("time/period")?.OfType<XmlNode>().Select(x => new AIPeriod(x, null)).ToList() ?? new(0);
    }

    public int SeqNo { get; set; }
    public bool IsCustom { get; set; }
    public int Q1FirstMonth { get; set; }
    public bool CalendarMatchesFiscalYear { get; set; }
    public AIStratum Stratum { get; set; }
    public AIInitialBalance InitialBalance { get; set; }
    public List<AIPeriod> Periods { get; set; }
    public static AIInitialBalance CreateInitialBalanceInstance(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }

        return new AIInitialBalance(node);
    }

    public static AITimeOutput CreateInstance(XmlNode node)
    {
        if (node == null)
        {
            return null;
        }

        return new AITimeOutput(node);
    }

    /// <summary>
    /// Numbers the strata from 1 down the nested chain and links every period to its parent; call
    /// it after parsing, since the constructor leaves both unset.
    /// </summary>
    public void HookupParentPeriodProperty()
    {
        // Levels start at 1. If Stratum holds a stratum that holds another, they get 1, 2 and 3,
        // and the loop stops at the first null Stratum.
        int level = 1;
        for (AIStratum stratum = Stratum; stratum != null; stratum = stratum.Stratum)
        {
            stratum.Level = level;
            level++;
        }

        foreach (var period in Periods)
        {
            HookupParentPeriodPropertyInternal(period, null);
        }
    }

    void HookupParentPeriodPropertyInternal(AIPeriod period, AIPeriod parent)
    {
        // Top-level periods receive null; each child is linked, depth first, to the period whose
        // Periods list contains it.
        period.ParentPeriod = parent;

        foreach (AIPeriod child in period.Periods)
        {
            HookupParentPeriodPropertyInternal(child, period);
        }
    }
}
