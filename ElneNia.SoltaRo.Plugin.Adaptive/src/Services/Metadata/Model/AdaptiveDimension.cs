/*
 * Models one dimension (accounts, currencies, levels, time, versions, a custom dimension or an
 * attribute) as a tree of AdaptiveMember items built from an API response. Each constructor copies
 * the response entries into Items, sets a type-based InternalId and stamps every member with its
 * depth. SetSecurity must run before any visibility query: it sets each member's Visible flag and
 * stores the visible members and their ids, which GetVisibleItems, HasAccessTo,
 * GetFilteredElements and ConvertAttributeToDimensionElementList then read. GetFlatList caches its
 * flattened tree on first use, so later changes to Items are not reflected.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Currencies.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;
using ElneNia.Utils.Static;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

public class AdaptiveDimension
{
	/// <summary>
	/// Ids of the visible members, rebuilt by SetSecurity; it is empty until then, so HasAccessTo
	/// returns false for every categorized id before security is set.
	/// </summary>
	private List<long> _visibleItemIds = new();

	/// <summary>
	/// Returned as is by GetVisibleItems, so callers receive this same list instance rather than a
	/// copy.
	/// </summary>
	private List<AdaptiveMember> _visibleItems = new();

	/// <summary>
	/// Null until the first GetFlatList call and never cleared afterwards.
	/// </summary>
	private List<AdaptiveMember> _getFlatListCache;

    /// <summary>
    /// -1 means the dimension is not tied to one entity id, and MatchesType then accepts any id.
    /// Only the attribute and custom-dimension constructors replace it.
    /// </summary>
    public int EntityId { get; } = -1;

    public EntityType EntityType { get; }

	public AdaptiveDimensionType Type { get; }

	public string InternalId { get; }

	public string Name { get; }

	public AdaptiveDimensionStructureType Structure { get; }

	public List<AdaptiveMember> Items { get; }

	public int Depth { get; }

    public bool IsSecured { get; set; }

    public bool IsDimensionType => !IsAttributeType;

    /// <summary>
    /// True for the three attribute types; IsDimensionType is simply its negation.
    /// </summary>
    public bool IsAttributeType
    {
        get
        {
            if (Type != AdaptiveDimensionType.AccountAttribute && Type != AdaptiveDimensionType.DimensionAttribute)
            {
                return Type == AdaptiveDimensionType.LevelAttribute;
            }
            return true;
        }
    }

    /// <summary>
    /// Set by the attribute constructor, which also passes it to each member it creates.
    /// </summary>
    public AdaptiveDimension BaseDimension { get; set; }

    public List<AdaptiveDimension> AttributeDimensions { get; set; } = new List<AdaptiveDimension>();

    /// <summary>
    /// Leaves Items, Name and InternalId null and EntityId at -1.
    /// </summary>
    public AdaptiveDimension()
    {
    }

    /// <summary>
    /// Builds one member per attribute value, passing each the attribute's type, its id and the
    /// base dimension. The InternalId is formed from the type and the attribute id.
    /// </summary>
    public AdaptiveDimension(AIAttribute attribute, AdaptiveDimension baseDimension, AdaptiveDimensionType adaptiveDimensionType, EntityType attributeEntityType)
    {
        Name = attribute.Name;
        EntityId = attribute.Id;
        Type = adaptiveDimensionType;
        BaseDimension = baseDimension;
        EntityType = attributeEntityType;
        InternalId = GenerateDimensionInternalId(Type, attribute.Id);
        Structure = AdaptiveDimensionStructureType.Hierarchy;
        Items = attribute.AttributeValues.Select((AIAttributeValue x) => new AdaptiveMember(x, Type, EntityId, baseDimension)).ToList();
        Depth = SetDimensionDepth(Items, 0);
    }

    /// <summary>
    /// The InternalId here comes from the response's SeqNo, and EntityId stays -1, so MatchesType
    /// accepts any Account id.
    /// </summary>
    public AdaptiveDimension(AIAccountResponse accounts)
    {
        InternalId = GenerateDimensionInternalId(AdaptiveDimensionType.Accounts, accounts.Output.SeqNo);
        Name = "Accounts";
        Type = AdaptiveDimensionType.Accounts;
        EntityType = EntityType.Account;
        Structure = AdaptiveDimensionStructureType.Hierarchy;
        Items = accounts.Output.Accounts.Select((AIAccount x) => new AdaptiveMember(x)).ToList();
        Depth = SetDimensionDepth(Items, 0);
    }

    public AdaptiveDimension(AICurrencyResponse currencies)
    {
        InternalId = GenerateDimensionInternalId(AdaptiveDimensionType.Currencies, currencies.Output.SeqNo);
        Name = "Currencies";
        Type = AdaptiveDimensionType.Currencies;
        EntityType = EntityType.Currency;
        Structure = AdaptiveDimensionStructureType.Flat;
        Items = currencies.Output.Currencies.Select((AICurrency x) => new AdaptiveMember(x)).ToList();
        Depth = SetDimensionDepth(Items, 0);
    }

    public AdaptiveDimension(AILevelResponse levels)
    {
        InternalId = GenerateDimensionInternalId(AdaptiveDimensionType.Levels, levels.Output.SeqNo);
        Name = "Levels";
        Type = AdaptiveDimensionType.Levels;
        EntityType = EntityType.Level;
        Structure = AdaptiveDimensionStructureType.Hierarchy;
        Items = levels.Output.Levels.Select((AILevel x) => new AdaptiveMember(x)).ToList();
        Depth = SetDimensionDepth(Items, 0);
    }

    public AdaptiveDimension(AITimeResponse timePeriods)
    {
        InternalId = GenerateDimensionInternalId(AdaptiveDimensionType.Time, timePeriods.Output.SeqNo);
        Name = "Time";
        Type = AdaptiveDimensionType.Time;
        EntityType = EntityType.Time;
        Structure = AdaptiveDimensionStructureType.Hierarchy;
        Items = timePeriods.Output.Periods.Select((AIPeriod x) => new AdaptiveMember(x)).ToList();
        Depth = SetDimensionDepth(Items, 0);
    }

    public AdaptiveDimension(AIVersionResponse versions)
    {
        InternalId = GenerateDimensionInternalId(AdaptiveDimensionType.Versions, versions.Output.SeqNo);
        Name = "Versions";
        Type = AdaptiveDimensionType.Versions;
        EntityType = EntityType.Version;
        Structure = AdaptiveDimensionStructureType.Hierarchy;
        Items = versions.Output.Versions.Select((AIVersion x) => new AdaptiveMember(x)).ToList();
        Depth = SetDimensionDepth(Items, 0);
    }

    public AdaptiveDimension(AIDimension customDimension)
    {
        InternalId = GenerateDimensionInternalId(AdaptiveDimensionType.Custom, customDimension.Id);
        Name = customDimension.Name;
        Type = AdaptiveDimensionType.Custom;
        EntityType = EntityType.Dimension;
        EntityId = customDimension.Id;
        // A nonzero ListDimension makes the dimension a flat list; zero makes it a hierarchy.
        Structure = ((customDimension.ListDimension != 0) ? AdaptiveDimensionStructureType.Flat : AdaptiveDimensionStructureType.Hierarchy);
        Items = customDimension.DimensionValues.Select((AIDimensionValue x) => new AdaptiveMember(x)).ToList();
        Depth = SetDimensionDepth(Items, 0);
    }

    public List<AdaptiveMember> GetFlatList()
    {
        // Reuses the cached list when it exists; otherwise it flattens Items through each member's
        // Items and stores the result.
        List<AdaptiveMember> flatList = _getFlatListCache ?? Items.Flatten((AdaptiveMember x) => x.Items).ToList();
        _getFlatListCache = flatList;
        return flatList;
    }

    public void SetSecurity(DimensionSecurity security = null)
    {
        List<AdaptiveMember> itemList = GetFlatList();
        // The non-short-circuit & still evaluates every operand, but the null test is inside the
        // && group, so Access is not read when security is null. Attribute dimensions always take
        // the else branch and show every member.
        if ((security != null && security.Access.Count != 0) & (Type != AdaptiveDimensionType.AccountAttribute) & (Type != AdaptiveDimensionType.LevelAttribute) & (Type != AdaptiveDimensionType.DimensionAttribute))
        {
            // Hides every member first, so only the members that an access rule names become
            // visible.
            itemList.ForEach(delegate(AdaptiveMember x)
            {
                x.Visible = false;
            });
            IsSecured = true;
            foreach (ElementAccessRules accessRule in security.Access)
            {
                // A rule whose ElementId matches no member is skipped, and so is a rule whose
                // ElementSecurityType is 0; neither makes anything visible.
                AdaptiveMember element = itemList.FirstOrDefault((AdaptiveMember x) => x.Id == accessRule.ElementId);
                if (element != null && accessRule.ElementSecurityType != 0)
                {
                    element.Visible = true;
                    // ElementAndChildren reveals only the direct children, while
                    // ElementAndDescendants below reveals every level beneath the element.
                    if (accessRule.ElementSecurityType == ElementSecurityTypeEnum.ElementAndChildren)
                    {
                        element.Items?.ForEach(delegate(AdaptiveMember x)
                        {
                            x.Visible = true;
                        });
                    }
                    if (accessRule.ElementSecurityType == ElementSecurityTypeEnum.ElementAndDescendants)
                    {
                        element.Items?.Flatten((AdaptiveMember x) => x.Items).ToList().ForEach(delegate(AdaptiveMember x)
                        {
                            x.Visible = true;
                        });
                    }
                }
            }
        }
        else
        {
            itemList.ForEach(delegate(AdaptiveMember x)
            {
                x.Visible = true;
            });
            IsSecured = false;
        }
        // These lists are snapshots: Visible flags changed later are not seen here until
        // SetSecurity runs again.
        _visibleItems = itemList.Where((AdaptiveMember x) => x.Visible).ToList();
        _visibleItemIds = _visibleItems.Select((AdaptiveMember x) => x.Id).ToList();
    }

    /// <summary>
    /// Example: a custom dimension with EntityId 5 matches (Dimension, 5) but not (Dimension, 6),
    /// while the Accounts dimension, whose EntityId is -1, matches an Account entity with any id.
    /// </summary>
    public bool MatchesType(EntityType entityType, int entityId)
    {
        if (entityType == EntityType)
        {
            if (EntityId != -1)
            {
                return EntityId == entityId;
            }
            return true;
        }
        return false;
    }

    public List<AdaptiveMember> GetVisibleItems()
    {
        return _visibleItems;
    }

    /// <summary>
    /// Uncategorized elements are always allowed, whatever the security settings.
    /// </summary>
    public bool HasAccessTo(int id, bool isUncategorized)
    {
        if (isUncategorized)
        {
            return true;
        }
        return _visibleItemIds.Contains(id);
    }

    /// <summary>
    /// None yields an empty list. Manual keeps the selected ids in selection order, but only
    /// members that are visible and pass CheckHasVisibleElements. Attribute finds the attribute
    /// dimension by InternalId and the value by id, then returns that value's visible linked
    /// members that have visible elements. A missing dimension, a missing value or any other burst
    /// type throws. Only the options for the chosen branch are read.
    /// </summary>
    public List<AdaptiveMember> GetFilteredElements(BurstTypeEnum burstType, ManualOptions manualOptions, AttributeOptions attributeOptions)
    {
        List<AdaptiveMember> availableElements = GetVisibleItems();
        if (burstType == BurstTypeEnum.None)
        {
            return new List<AdaptiveMember>();
        }
        if (burstType == BurstTypeEnum.Manual)
        {
            // Rechecks Visible because flags may have changed since SetSecurity built the list.
            List<AdaptiveMember> visibleElements = availableElements.Where((AdaptiveMember x) => x.Visible).ToList();
            List<AdaptiveMember> manualResults = new List<AdaptiveMember>();
            // A repeated id in ManualSelection adds the same member again.
            foreach (int elementId in manualOptions.ManualSelection)
            {
                AdaptiveMember element = visibleElements.FirstOrDefault((AdaptiveMember x) => x.Id == elementId);
                if (element != null && element.CheckHasVisibleElements())
                {
                    manualResults.Add(element);
                }
            }
            return manualResults;
        }
        if (burstType == BurstTypeEnum.Attribute)
        {
            List<AdaptiveMember> attributeResult = new List<AdaptiveMember>();
            AdaptiveDimension attributeDimension = AttributeDimensions.FirstOrDefault((AdaptiveDimension x) => x.InternalId == attributeOptions.AttributeDimension);
            if (attributeDimension == null)
            {
                throw new Exception("Missing Attribute Dimension " + attributeOptions.AttributeDimension);
            }
            AdaptiveMember attributeElement = attributeDimension.GetElementById(attributeOptions.AttributeElement);
            if (attributeElement == null)
            {
                throw new Exception($"Missing Attribute Element {attributeOptions.AttributeElement}");
            }
            foreach (AdaptiveMember item in attributeElement.GetElementList().Where((AdaptiveMember x) => x.Visible).ToList())
            {
                if (item.CheckHasVisibleElements())
                {
                    attributeResult.Add(item);
                }
            }
            return attributeResult;
        }
        throw new Exception("Invalid Burst Type");
    }

    public AdaptiveMember GetElementById(long id)
    {
        return GetFlatList().FirstOrDefault((AdaptiveMember x) => x.Id == id);
    }

    public AdaptiveMember GetElementByName(string name)
    {
        return GetFlatList().FirstOrDefault((AdaptiveMember x) => x.Name == name || x.Code == name);
    }

    /// <summary>
    /// Walks the whole tree recursively, collecting as strings the ids of visible members that have
    /// visible elements. It still descends into the children of hidden members.
    /// </summary>
    private List<string> CreateHierarchyItems(List<AdaptiveMember> items)
    {
        List<string> results = new List<string>();
        if (items == null)
        {
            return results;
        }
        foreach (AdaptiveMember item in items)
        {
            if (item.Visible && item.CheckHasVisibleElements())
            {
                results.AddUnique(item.Id.ToString());
            }
            if (item.Items != null)
            {
                List<string> childItems = CreateHierarchyItems(item.Items);
                results.AddRange(childItems);
            }
        }
        return results;
    }

    /// <summary>
    /// Each attribute coordinate is turned into the members linked to its selected values. The
    /// per-attribute lists are then combined with IntersectAll and filtered by HasAccessTo. An
    /// optional dimension coordinate then limits the result to the selected elements and their
    /// descendants.
    /// </summary>
    public List<Element> ConvertAttributeToDimensionElementList(List<Coordinate> attributes, Coordinate dimension)
    {
        List<List<Element>> results = new List<List<Element>>();
        foreach (Coordinate attribute in attributes)
        {
            List<AIElement> attributeElements = attribute.GetElements();
            // The FirstOrDefault result is dereferenced directly, so every coordinate's EntityId
            // must match one of the AttributeDimensions.
            List<AdaptiveMember> attributeValues = AttributeDimensions.FirstOrDefault((AdaptiveDimension x) => x.EntityId == attribute.EntityId).GetFlatList();
            List<AdaptiveMember> matchedMembers = new List<AdaptiveMember>();
            foreach (AIElement attributeElement in attributeElements)
            {
                if (attributeElement.IsUncategorized)
                {
                    // An uncategorized selection maps to the member list of the attribute's
                    // uncategorized value, or to nothing if the attribute has no such value.
                    List<AdaptiveMember> uncategorised = attributeValues.FirstOrDefault((AdaptiveMember x) => x.IsUncategorized)?.GetElementList() ?? new List<AdaptiveMember>();
                    matchedMembers.AddRange(uncategorised);
                    continue;
                }
                List<AdaptiveMember> newAttribute = attributeValues.FirstOrDefault((AdaptiveMember x) => x.Id == attributeElement.Id)?.GetElementList() ?? new List<AdaptiveMember>();
                matchedMembers.AddRange(newAttribute);
            }
            // Member ids are cast to int, and each Element takes this dimension's EntityType and
            // EntityId, not the attribute's.
            List<Element> resultsElements = matchedMembers.Select((AdaptiveMember x) => new Element((int)x.Id, EntityType, EntityId, x.IsUncategorized)).ToList();
            results.Add(resultsElements);
        }
        List<Element> finalResults = results.IntersectAll().Where((Element x) => HasAccessTo(x.Id, x.IsUncategorized)).ToList();
        if (dimension != null)
        {
            List<AIElement> dimensionElements = dimension.GetElements();
            bool dimensionContainsUncategorized = dimensionElements.Any((AIElement x) => x.IsUncategorized);
            List<AdaptiveMember> availableDimensionElements = GetFlatList();
            List<int> dimensionIds = new List<int>();
            foreach (AIElement dimensionElement in dimensionElements)
            {
                dimensionIds.Add(dimensionElement.Id);
                AdaptiveMember foundDimension = availableDimensionElements.FirstOrDefault((AdaptiveMember x) => x.Id == dimensionElement.Id);
                if (foundDimension != null)
                {
                    // Adds every descendant of the selected element, so choosing a parent also
                    // keeps the elements below it.
                    List<int> dimensionElementChildIds = foundDimension.Items.Flatten((AdaptiveMember x) => x.Items).Select((AdaptiveMember x) => (int)x.Id).ToList();
                    dimensionIds.AddRange(dimensionElementChildIds);
                }
            }
            // Example: selecting element 10, whose children are 11 and 12, gives ids [10, 11, 12];
            // element 13 then survives only if it is uncategorized and the dimension coordinate
            // also contains an uncategorized element.
            finalResults = finalResults.Where((Element x) => (x.IsUncategorized && dimensionContainsUncategorized) || dimensionIds.Contains(x.Id)).ToList();
        }
        return finalResults;
    }

    private static string GenerateDimensionInternalId(AdaptiveDimensionType type, int aiSeqNo)
    {
        // The "D" format writes the enum as its number, so a type whose value is 3 with seq no 42
        // gives "3_42".
        return $"{type.ToString("D")}_{aiSeqNo:D}";
    }

    /// <summary>
    /// Sets each member's Depth to its level, with roots at 0, and returns the deepest level
    /// reached. Example: a root with one child that has one grandchild gives the grandchild Depth 2
    /// and returns 2. An empty list returns currentDepth.
    /// </summary>
    private int SetDimensionDepth(List<AdaptiveMember> dimensionItems, int currentDepth)
    {
        int maxDepth = currentDepth;
        foreach (AdaptiveMember item in dimensionItems)
        {
            item.Depth = currentDepth;
            if (item.Items != null && item.Items.Count > 0)
            {
                int depth = SetDimensionDepth(item.Items, currentDepth + 1);
                if (depth > maxDepth)
                {
                    maxDepth = depth;
                }
            }
        }
        return maxDepth;
    }

    public override string ToString()
    {
        // Returns null for an instance made with the parameterless constructor.
        return Name;
    }
}
