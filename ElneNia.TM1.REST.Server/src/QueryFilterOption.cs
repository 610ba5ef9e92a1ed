namespace ElneNia.TM1.REST.Server;

/// <summary>
///     The comparison used by a query filter.
/// </summary>
public enum QueryFilterOption
{
    /// <summary>
    /// Every comparison has a negated partner, so a filter can be inverted without adding a logical
    /// operator.
    /// </summary>
    Equals = 0,
    DoesNotEqual = 1,
    LessThan = 2,
    LessThanOrEqual = 3,
    GreaterThan = 4,
    GreaterThanOrEqual = 5,
    StartsWith = 6,
    DoesNotStartWith = 7,
    Contains = 8,
    DoesNotContain = 9,
    EndsWith = 10,
    DoesNotEndWith = 11
}

/// <summary>
///     The operator used to combine query filters.
/// </summary>
public enum QueryLogicalOperator
{
    And = 0,
    Or = 1
}
