namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;

/// <summary>
/// Controls how a schedule's day list is applied. Disabled ignores the list.
/// </summary>
public enum FilterDaysModeEnum
{
    Disabled = 0,
    Inclusion, //On these specific days ONLY
    Exclusion, //NOT on these specific days
    Whitelist = Inclusion,
    Blacklist = Exclusion
}
