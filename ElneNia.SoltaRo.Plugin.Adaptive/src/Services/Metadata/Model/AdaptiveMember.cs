/*
 * Builds a tree of dimension members from the API responses for accounts, attribute values,
 * currencies, custom dimensions, levels, time periods and versions. Each constructor recurses into
 * its own child list and tags the node with a fixed dimension type. Attribute-value members also
 * keep an entity id and a base dimension. GetElementList uses these to gather, into one flat
 * cached list, the base dimension's members that carry this value and those that carry any child
 * value. CheckHasVisibleElements reads that list, so for attribute types its answer depends on
 * Visible having been set on those gathered members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Currencies.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Response;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

public class AdaptiveMember
{
    /// <summary>
    /// _entityId and _baseDimension are set only by the attribute-value constructor; every other
    /// constructor leaves them at their defaults, null for the dimension, which GetElementList
    /// needs for attribute types.
    /// </summary>
    private readonly int         _entityId;
    private readonly AdaptiveDimension _baseDimension;
    /// <summary>
    /// Filled by the first successful GetElementList call and returned unchanged on every later
    /// call.
    /// </summary>
    private List<AdaptiveMember> _getElementListCache;
    public AdaptiveMember()
    {
    }

    /// <summary>
    /// Used for account dimensions
    /// </summary>
    /// <param name="account"></param>
    public AdaptiveMember(AIAccount account)
    {
        Id                  = account.Id;
        Name                = account.Name;
        Code                = account.Code;
        // A null child list becomes an empty list, so members built by these constructors never
        // have null Items; the parameterless constructor leaves Items null.
        Items               = account.Accounts?.Select(x => new AdaptiveMember(x)).ToList() ?? new List<AdaptiveMember>();
        DimensionType       = AdaptiveDimensionType.Accounts;
        IsUncategorized     = account.IsUncategorized;
        Attributes          = account.Attributes.Select(x => new AdaptiveAttribute(x)).ToList();
    }


    /// <summary>
    ///     For Attribute values
    /// </summary>
    /// <param name="attributeValue"></param>
    public AdaptiveMember(AIAttributeValue attributeValue, AdaptiveDimensionType dimensionType, int entityId,
        AdaptiveDimension          baseDimension)
    {
        _entityId           = entityId;
        _baseDimension      = baseDimension;
        Id                  = attributeValue.Id;
        Name                = attributeValue.Name;
        // Children inherit the same dimension type, entity id and base dimension, so the whole
        // value tree filters against one dimension.
        Items               = attributeValue.AttributeValues?.Select(x => new AdaptiveMember(x, dimensionType, entityId, baseDimension)).ToList() ?? new List<AdaptiveMember>();
        DimensionType       = dimensionType;
        IsUncategorized     = attributeValue.IsUncategorized;
    }

    /// <summary>
    ///     For Currency values
    /// </summary>
    /// <param name="currency"></param>
    public AdaptiveMember(AICurrency currency)
    {
        Id                  = currency.Id;
        // Currency members take their display name from the currency code and have no children.
        Name                = currency.Code;
        Items               = new List<AdaptiveMember>();
        DimensionType       = AdaptiveDimensionType.Currencies;
    }

    /// <summary>
    ///     For custom dimensions
    /// </summary>
    /// <param name="dimensionValue"></param>
    public AdaptiveMember(AIDimensionValue dimensionValue)
    {
        Id                  = dimensionValue.Id;
        Name                = dimensionValue.Name;
        Items               = dimensionValue.DimensionValues?.Select(x => new AdaptiveMember(x)).ToList() ?? new List<AdaptiveMember>();
        DimensionType       = AdaptiveDimensionType.Custom;
        IsUncategorized     = dimensionValue.IsUncategorized;
        Attributes          = dimensionValue.Attributes.Select(x => new AdaptiveAttribute(x)).ToList();
    }

        /// <summary>
    /// For Levels
    /// </summary>
    /// <param name="level"></param>
    public AdaptiveMember(AILevel level)
    {
        Id                  = level.Id;
        Name                = level.Name;
        Items               = level.Levels?.Select(x => new AdaptiveMember(x)).ToList() ?? new List<AdaptiveMember>();
        DimensionType       = AdaptiveDimensionType.Levels;
        IsUncategorized     = level.IsUncategorized;
        Attributes          = level.Attributes.Select(x => new AdaptiveAttribute(x)).ToList();
    }

    /// <summary>
    ///     For time periods
    /// </summary>
    /// <param name="period"></param>
    public AdaptiveMember(API.Time.Response.AIPeriod period)
    {
        Id              = period.Id;
        Name            = period.Label;
        Items           = period.Periods?.Select(x => new AdaptiveMember(x)).ToList() ?? new List<AdaptiveMember>();
        DimensionType   = AdaptiveDimensionType.Time;
    }

    /// <summary>
    ///     For versions
    /// </summary>
    /// <param name="version"></param>    
    public AdaptiveMember(AIVersion version)
    {
        Id              = version.Id;
        Name            = version.Name;
        Items           = version.Versions?.Select(x => new AdaptiveMember(x)).ToList() ?? new List<AdaptiveMember>();
        DimensionType   = AdaptiveDimensionType.Versions;
    }

    public long Id { get; set; }

    public string Name { get; set; }

    public List<AdaptiveMember> Items { get; set; }

    /// <summary>
    /// Only the account, custom dimension and level constructors set this, so members built any
    /// other way have null Attributes.
    /// </summary>
    public List<AdaptiveAttribute> Attributes { get; }

    public int  Depth   { get; set; }
    /// <summary>
    /// No constructor sets Depth or Visible; they start at 0 and false until callers assign them.
    /// </summary>
    public bool Visible { get; set; }

    public AdaptiveDimensionType DimensionType { get; }

    public bool IsUncategorized { get; set; }

    public string Code { get; set; }

    public bool HasChildren()
    {
        // False when Items is null or empty.
        return Items is { Count: > 0 };
    }

    public bool CheckHasVisibleElements()
    {
        //For attributes, just note if any in list are visible
        if (DimensionType == AdaptiveDimensionType.AccountAttribute ||
        DimensionType     == AdaptiveDimensionType.DimensionAttribute ||
        DimensionType     == AdaptiveDimensionType.LevelAttribute)
        {
            // An empty element list gives false; all non-attribute dimension types count as
            // visible.
            return GetElementList().Any(x => x.Visible);
        }

        return true;
    }

    public List<AdaptiveMember> GetElementList()
    {
        // Because the cached list is reused, later changes to which base-dimension members carry
        // this value are not picked up, though Visible changes on the same member objects are
        // seen.
        if(_getElementListCache != null)
        {
            return _getElementListCache;
        }

        if (DimensionType != AdaptiveDimensionType.AccountAttribute &&
            DimensionType != AdaptiveDimensionType.DimensionAttribute && DimensionType != AdaptiveDimensionType.LevelAttribute)
        {
            throw new Exception("This operation is only valid for Attribute types");
        }

        //UI will display attribute values as a flat list.  We want only members where one of their
        //attributes has a value for this specific value id

        var result = new List<AdaptiveMember>();
        if (IsUncategorized)
        {
            // The uncategorized value collects members with no attribute whose Id is the entity
            // id: with entity id 5, a member with attribute ids 3 and 7 is included, one holding 5
            // is not, and one with no attributes is included.
            result = _baseDimension.GetFlatList().Where(x => x.Attributes.All(y => y.Id != _entityId)).ToList();
        }
        else
        {
            // Otherwise a member matches when any of its attributes has a ValueId equal to this
            // member's Id.
            result = _baseDimension.GetFlatList().Where(x => x.Attributes.Any(y => y.ValueId == Id)).ToList();
        }

        //Need to recurse on any children looking for other matches
        foreach (var child in Items)
        {
            // Each child builds and caches its own list first, so a member matching both this
            // value and a child value appears once per match.
            var children = child.GetElementList();
            result.AddRange(children);
        }

        _getElementListCache = result;
        return _getElementListCache;
    }

    public override string ToString()
    {
        // Id 42, uncategorized, Name "Other" gives "42 (Uncategorized) - Other"; when not
        // uncategorized it gives "42 - Other".
        return $"{Id} {(IsUncategorized ? "(Uncategorized) " : "")}- {Name}";
    }
}
