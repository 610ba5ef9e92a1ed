/*
 * Holds one snapshot of planning metadata (accounts, currencies, custom dimensions, attributes,
 * levels, time periods, versions) and builds from it a list of AdaptiveDimension objects plus a
 * per-type table of element labels. Both the full constructor and deserialization run
 * OnDeserializedMethod, which links time periods to their parents, creates the base dimensions,
 * attaches each attribute dimension to its owner, loads the stratum map and fills the label table.
 * After that, callers look up dimensions by type and id, by name or by internal id, resolve
 * element labels, and map members to their uncategorized child ids. The static
 * GetDimensionSecurity turns saved access rules into DimensionSecurity lists, which
 * SetDimensionSecurity then applies to every dimension. Flattened lists are cached lazily by id
 * and are not refreshed if a response property is replaced later.
 */
#pragma warning disable 8632

using System.Runtime.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Accounts.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Currencies.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Attributes.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Levels.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Versions.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using AccessRules = ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.AccessRules;

public class AdaptiveMetadata
{
    public DateTime AsOfDate { get; set; }

    public AIAccountResponse Accounts { get; set; }

    public AICurrencyResponse Currencies { get; set; }
    
    public AIDimensionResponse CustomDimensions { get; set; }

    public AIAttributesResponse Attributes { get; set; }

    public AILevelResponse Levels { get; set; }

    public AITimeResponse TimePeriods { get; set; }

    public AIVersionResponse Versions { get; set; }

    private List<AdaptiveDimension> _dimensions;

    /// <summary>
    /// Keyed first by entity type and then by element id, and filled only in OnDeserializedMethod;
    /// ToDictionary throws if two elements of one type share an id.
    /// </summary>
    private readonly Dictionary<EntityType, Dictionary<int, ElementName>>
        _elementNameCache = new Dictionary<EntityType, Dictionary<int, ElementName>>();

    /// <summary>
    /// Lazily filled caches: flattened values per dimension id, flattened values per attribute id,
    /// and owning dimension id per attribute entity id.
    /// </summary>
    private readonly Dictionary<int, List<AIDimensionValue>> _flatDimensionCache = new();
    private readonly Dictionary<int, List<AIAttributeValue>> _flatAttributeCache = new();
    private readonly Dictionary<int, int> _dimensionIdFromAttributeIdCache = new();

    
    /// <summary>
    /// Filled from the time stratum and periods during setup, so it is empty until
    /// OnDeserializedMethod has run.
    /// </summary>
    public StratumMapService StratumMap { get; } = new();

    /// <summary>
    /// Leaves every field null; a serializer fills the properties and then calls
    /// OnDeserializedMethod through its attribute. Any lookup made before that fails because
    /// _dimensions is still null.
    /// </summary>
    public AdaptiveMetadata()
    {
        
    }
    public AdaptiveMetadata(
        AIAccountResponse accounts,
        AICurrencyResponse currencies,
        AIDimensionResponse customDimensions,
        AIAttributesResponse attributes,
        AILevelResponse levels,
        AITimeResponse timePeriods,
        AIVersionResponse versions)
    {
        Accounts = accounts;
        Currencies = currencies;
        CustomDimensions = customDimensions;
        Attributes = attributes;
        Levels = levels;
        TimePeriods = timePeriods;
        Versions = versions;
        // Only direct construction stamps the local time; a deserialized instance keeps whatever
        // AsOfDate was serialized.
        AsOfDate = DateTime.Now;
        // Runs the same setup as deserialization; the method never reads the context, so a default
        // one is enough.
        OnDeserializedMethod(default(StreamingContext));
    }

    [OnDeserialized]
    void OnDeserializedMethod(StreamingContext context)
    {
        // Runs before any AdaptiveDimension is created from TimePeriods.
        TimePeriods.Output.HookupParentPeriodProperty();

        var accountDimension = new AdaptiveDimension(Accounts);
        var currencyDimension = new AdaptiveDimension(Currencies);
        var levelDimension = new AdaptiveDimension(Levels);
        var timeDimension = new AdaptiveDimension(TimePeriods);
        var versionDimension = new AdaptiveDimension(Versions);

        // List order matters because every lookup takes the first match: the five base dimensions
        // come first, then custom dimensions, then attribute dimensions.
        _dimensions = new List<AdaptiveDimension>
        {
            accountDimension,
            currencyDimension,
            levelDimension,
            timeDimension,
            versionDimension,
        };

        // Custom dimensions are added before the attribute loop, because dimension attributes find
        // their owner through GetDimension on this list.
        foreach (var dim in CustomDimensions?.Dimensions)
        {
            _dimensions.Add(new AdaptiveDimension(dim));
        }

        // Attributes are split by their Type string: "account" and "level" attach to those base
        // dimensions, and any other value is treated as a dimension attribute owned by the custom
        // dimension with id DimensionId.
        foreach (var attr in Attributes.Output?.Attributes)
        {
            AdaptiveDimension? attributeDim = null;
            if (attr.Type == "account")
            {
                attributeDim = new AdaptiveDimension(
                    attr,
                    accountDimension,
                    AdaptiveDimensionType.AccountAttribute,
                    EntityType.AccountAttribute);
                accountDimension.AttributeDimensions.Add(attributeDim);
            }
            else if (attr.Type == "level")
            {
                attributeDim = new AdaptiveDimension(
                    attr,
                    levelDimension,
                    AdaptiveDimensionType.LevelAttribute,
                    EntityType.LevelAttribute);
                levelDimension.AttributeDimensions.Add(attributeDim);
            }
            else
            {
                // Throws when no custom dimension matches DimensionId, which stops the whole
                // setup.
                var dimension = GetDimension(EntityType.Dimension, attr.DimensionId);
                attributeDim = new AdaptiveDimension(
                    attr,
                    dimension,
                    AdaptiveDimensionType.DimensionAttribute,
                    EntityType.DimensionAttribute);
                dimension.AttributeDimensions.Add(attributeDim);
            }

            // Each attribute dimension is both nested under its owner and listed flat, so the name
            // and id lookups find it too.
            _dimensions.Add(attributeDim);
        }
        
        StratumMap.Load(TimePeriods.Output.Stratum, TimePeriods.Output.Periods);

        // Each hierarchy is flattened through its child selector, so nested elements get entries
        // as well. Which source fields fill the four ElementName values differs by type;
        // currencies use Code and Description rather than a name.
        _elementNameCache[EntityType.Account] = Accounts.Output.Accounts
            .Flatten(x => x.Accounts)
            .ToDictionary(x => x.Id, x => new ElementName(x.Name, x.Name, x.Code, x.ShortName));
        _elementNameCache[EntityType.Currency] = Currencies.Output.Currencies
            .ToDictionary(x => x.Id, x => new ElementName(x.Code, x.Description, x.Code, ""));
        _elementNameCache[EntityType.Dimension] = CustomDimensions.Dimensions
            .SelectMany(x => x.DimensionValues)
            .Flatten(x => x.DimensionValues)
            .ToDictionary(x => x.Id, x => new ElementName(x.Name, x.Name, "", x.ShortName));
        // Attribute values are split by the same Type strings. Dimension-attribute labels require
        // Type to equal "dimension" exactly, whereas the loop above also accepts any other type as
        // a dimension attribute.
        _elementNameCache[EntityType.AccountAttribute] = Attributes.Output.Attributes
            .Where(x => x.Type == "account")
            .SelectMany(x => x.AttributeValues)
            .Flatten(x => x.AttributeValues)
            .ToDictionary(x => x.Id, x => new ElementName(x.Name, x.Name, "", ""));
        _elementNameCache[EntityType.LevelAttribute] = Attributes.Output.Attributes
            .Where(x => x.Type == "level")
            .SelectMany(x => x.AttributeValues)
            .Flatten(x => x.AttributeValues)
            .ToDictionary(x => x.Id, x => new ElementName(x.Name, x.Name, "", ""));
        _elementNameCache[EntityType.DimensionAttribute] = Attributes.Output.Attributes
            .Where(x => x.Type == "dimension")
            .SelectMany(x => x.AttributeValues)
            .Flatten(x => x.AttributeValues)
            .ToDictionary(x => x.Id, x => new ElementName(x.Name, x.Name, "", ""));
        _elementNameCache[EntityType.Level] = Levels.Output.Levels
            .Flatten(x => x.Levels)
            .ToDictionary(x => x.Id, x => new ElementName(x.Name, x.Name, "", x.ShortName));
        _elementNameCache[EntityType.Time] = TimePeriods.Output.Periods
            .Flatten(x => x.Periods)
            .ToDictionary(x => x.Id, x => new ElementName(x.Label, x.Label, x.Code, x.ShortName));
        _elementNameCache[EntityType.Version] = Versions.Output.Versions
            .Flatten(x => x.Versions)
            .ToDictionary(x => x.Id, x => new ElementName(x.Name, x.Name, "", ""));
     
        // Starts every dimension, attribute dimensions included, with null security until
        // SetDimensionSecurity is called.
        _dimensions.ForEach(x => x.SetSecurity(null));
    }

    /// <summary>
    /// Matches rules to dimensions by Name and takes the first match. A dimension with no rule, or
    /// every dimension when the list is null, gets null, which replaces any security set before.
    /// For example, rules for "Level" alone leave Account with null security.
    /// </summary>
    public void SetDimensionSecurity(List<DimensionSecurity> security)
    {
        foreach (var dimension in _dimensions)
        {
            var sec = security?.FirstOrDefault(x => x.DimensionName == dimension.Name);
          
            dimension.SetSecurity(sec);
        }
    }
    
    /// <summary>
    /// Returns the first dimension whose MatchesType accepts the pair, so base dimensions win over
    /// later entries; throws when none matches.
    /// </summary>
    public AdaptiveDimension GetDimension(EntityType entityType, int entityId)
    {
        var d = _dimensions.FirstOrDefault(x => x.MatchesType(entityType, entityId));
        if (d == null) 
            throw new Exception($"Missing dimension {entityType}:{entityId}");
        
        return d;
    }

    public AdaptiveDimension GetDimension(string name)
    {
        var d = _dimensions.FirstOrDefault(x => x.Name == name);
        if (d == null) throw new Exception("Missing dimension " + name);
        return d;
    }

    /// <summary>
    /// Returns the internal list itself, not a copy, so changes made by callers affect every later
    /// lookup.
    /// </summary>
    public List<AdaptiveDimension> GetDimensions()
    {
        return _dimensions;
    }

    /// <summary>
    /// Flattens a dimension's value tree once per dimension id and reuses the result on later
    /// calls.
    /// </summary>
    private List<AIDimensionValue> GetFlatDimension(AIDimension dimension)
    {
        if (!_flatDimensionCache.ContainsKey(dimension.Id))
        {
            _flatDimensionCache[dimension.Id] = dimension.DimensionValues
                .Flatten(x => x.DimensionValues)
                .ToList();
        }

        return _flatDimensionCache[dimension.Id];
    }

    private List<AILevel> _flatLevelCache;

    /// <summary>
    /// Flattens the level tree on first use; later calls return the same list.
    /// </summary>
    private List<AILevel> GetFlatLevels()
    {
        if (_flatLevelCache == null)
        {
            _flatLevelCache = Levels.Output.Levels
                .Flatten(x => x.Levels)
                .ToList();
        }

        return _flatLevelCache;
    }

    private List<AIAttributeValue> GetFlatAttributes(AIAttribute attribute)
    {
        if (!_flatAttributeCache.ContainsKey(attribute.Id))
        {
            _flatAttributeCache[attribute.Id] = attribute.AttributeValues
                .Flatten(x => x.AttributeValues)
                .ToList();
        }

        return _flatAttributeCache[attribute.Id];
    }

    /// <summary>
    /// Finds the level anywhere in the flattened tree, reads its currency code and matches that
    /// code against the top-level currency list. For example, level 7 with code "USD" and currency
    /// USD having id 3 returns 3. Each missing step throws.
    /// </summary>
    public int GetCurrencyForLevel(int id)
    {
        var level = GetFlatLevels().FirstOrDefault(x => x.Id == id);
        if (level == null) throw new Exception($"Missing level id {id}");
        var currencyCode = level.Currency;
        if (string.IsNullOrEmpty(currencyCode))
            throw new Exception($"Missing required currency code for Level {id}");
        var currency = Currencies.Output.Currencies.FirstOrDefault(x => x.Code == currencyCode);
        if (currency == null) throw new Exception("Missing required currency " + currencyCode);

        return currency.Id;
    }

    private List<AIVersion> _flatVersionCache;

    private List<AIVersion> GetFlatVersions()
    {
        if (_flatVersionCache == null)
        {
            _flatVersionCache = Versions.Output.Versions
                .Flatten(x => x.Versions)
                .ToList();
        }

        return _flatVersionCache;
    }

    /// <summary>
    /// Searches nested versions as well as top-level ones.
    /// </summary>
    public AIVersion GetVersionById(int versionId)
    {
        var selectedVersion = GetFlatVersions().FirstOrDefault(x => x.Id == versionId);
        if (selectedVersion == null) throw new Exception("Missing version");
        return selectedVersion;
    }

    /// <summary>
    /// Returns the first flattened version flagged as default; any further flagged versions are
    /// ignored.
    /// </summary>
    public int GetDefaultVersion()
    {
        var defaultVersion = GetFlatVersions().FirstOrDefault(x => x.IsDefaultVersion);
        if (defaultVersion == null) throw new Exception("Missing required default version");
        return defaultVersion.Id;
    }

    /// <summary>
    /// Uses the first top-level level only, without flattening.
    /// </summary>
    public int GetDefaultLevel()
    {
        if (Levels.Output.Levels.Count == 0) throw new Exception("Invalid access - No levels");
        return Levels.Output.Levels.First().Id;
    }

    /// <summary>
    /// Returns null when the entity type has no label table. The labelType values are handled
    /// below, and any unknown labelType falls back to the id as text.
    /// </summary>
    public string GetElementName(EntityType entityType, int entityId, int id, int labelType = 0)
    {
        if (!_elementNameCache.ContainsKey(entityType)) return null;
        // Id 0 for an attribute is answered with the attribute's own name found by entityId, not
        // with an attribute value label.
        if ((entityType == EntityType.AccountAttribute ||
             entityType == EntityType.LevelAttribute ||
             entityType == EntityType.DimensionAttribute) &&
            id == 0)
        {
            //NOTE: this implies that calling code should clear attribute header on report.
            return Attributes.Output.Attributes.FirstOrDefault(x => x.Id == entityId)?.Name;
        }

        if (entityType == EntityType.Dimension && id == 0)
        {
            //NOTE: this implies that calling code should clear dimension header on report.
            return CustomDimensions.Dimensions.FirstOrDefault(x => x.Id == entityId)?.Name;
        }

        // An id missing from the table gives null, while a stored null entry gives the id as text.
        if (!_elementNameCache[entityType].ContainsKey(id)) return null;

        var elenam = _elementNameCache[entityType][id];
        if (elenam == null) return id.ToString();

        // For example, labelType 10 on an element with an empty ShortName returns its Name, and
        // -99 returns SheetName.
        if (labelType == 0 || labelType == 2)
            //LabelKName=0,    Name=2  Are treated the same
            return elenam.Name;
        if (labelType == 1) return elenam.Code;
        if (labelType == 10)
        {
            if (!string.IsNullOrEmpty(elenam.ShortName)) return elenam.ShortName;
            return elenam.Name;
        }

        if (labelType == -99)
            return elenam.SheetName;

        return id.ToString();
    }

    /// <summary>
    /// Converts the member to the uncategorized id as stored in metadata and then labels that id. A
    /// result of -1 is not in any table, so the label comes back null.
    /// </summary>
    public string GetElementNameUncategorized(
        EntityType type,
        int entityId,
        int memberId,
        int labelType)
    {
        var metadataElementId = GetUncategorizedElementId(type, entityId, memberId, UncategorizedIdTypeEnum.IdStoredInMetadata);
        return GetElementName(type, entityId, metadataElementId, labelType);
    }

    /// <summary>
    /// IdStoredInMetadata returns the uncategorized id exactly as stored, possibly negative.
    /// ParentIdUsedForDataQuery returns its absolute value, or 0 when the member stands for the
    /// top-level uncategorized value.
    /// </summary>
    public enum UncategorizedIdTypeEnum
    {
        IdStoredInMetadata,
        ParentIdUsedForDataQuery
    }

    /// <summary>
    /// For attributes and dimensions, a negative memberId equal to a top-level uncategorized value
    /// is treated as 0. Zero resolves to the top-level uncategorized value, and any other member
    /// resolves to the first uncategorized child of the value with id |memberId|. For example,
    /// member 5 with uncategorized child -8 gives -8 for metadata and 8 for queries. Unknown types
    /// return -1.
    /// </summary>
    public int GetUncategorizedElementId(
        EntityType type,
        int entityId,
        int memberId,
        UncategorizedIdTypeEnum idType)
    {
        if (type is EntityType.AccountAttribute 
            or EntityType.DimensionAttribute 
            or EntityType.LevelAttribute)
        {
            // The attribute is found by entityId in the top-level list only.
            var item = Attributes.Output.Attributes.FirstOrDefault(x => x.Id == entityId);
            if (item == null)
                throw new Exception($"Attribute Element was missing: {type.ToString()}, entityId: {entityId}");

            if (memberId < 0)
            {
                var memberIsUnCat = item.AttributeValues.Any(x => x.Id == memberId && x.IsUncategorized);
                if (memberIsUnCat) memberId = 0;
            }

            if (memberId == 0)
            {
                if (idType == UncategorizedIdTypeEnum.ParentIdUsedForDataQuery)
                {
                    return 0;
                }
                if (idType == UncategorizedIdTypeEnum.IdStoredInMetadata)
                {
                    // For example, member -12, where top-level value -12 is uncategorized, becomes
                    // 0 and returns -12 here, but 0 for a data query.
                    var uncat = item.AttributeValues.FirstOrDefault(x => x.IsUncategorized);
                    if (uncat == null)
                        throw new Exception($"Attribute Element was missing: {type.ToString()}, entityId: {entityId}, memberId: {memberId}");

                    return uncat.Id;
                }
            }
            else
            {
                // Searches nested values by absolute id; when none is found this branch throws
                // nothing and the method ends with -1.
                var attributeValue = GetFlatAttributes(item).ToList()
                    .FirstOrDefault(x => x.Id == Math.Abs(memberId));
                if (attributeValue != null)
                {
                    var uncat = attributeValue.AttributeValues.FirstOrDefault(x => x.IsUncategorized);
                    if (uncat == null)
                        throw new Exception($"Attribute Element was missing: {type.ToString()}, entityId: {entityId}, memberId: {memberId}");
                    
                    if (idType == UncategorizedIdTypeEnum.ParentIdUsedForDataQuery)
                    {
                        return Math.Abs(uncat.Id);
                    }
                    if (idType == UncategorizedIdTypeEnum.IdStoredInMetadata)
                    {
                        return uncat.Id;
                    }
                }
            }
        }
        else if (type is EntityType.Dimension)
        {
            // Same steps as the attribute branch, except that an unknown member id throws instead
            // of falling through.
            var item = CustomDimensions.Dimensions.FirstOrDefault(x => x.Id == entityId);
            if (item == null)
                throw new Exception($"Dimension Element was missing: {type.ToString()}, entityId: {entityId}");

            if (memberId < 0)
            {
                var memberIsUnCat = item.DimensionValues.Any(x => x.Id == memberId && x.IsUncategorized);
                if (memberIsUnCat) memberId = 0;
            }

            if (memberId == 0)
            {
                if (idType == UncategorizedIdTypeEnum.ParentIdUsedForDataQuery)
                {
                    return 0;
                }
                if (idType == UncategorizedIdTypeEnum.IdStoredInMetadata)
                {
                    var uncat = item.DimensionValues.FirstOrDefault(x => x.IsUncategorized);
                    if (uncat == null)
                        throw new Exception($"Dimension Element was missing: {type.ToString()}, entityId: {entityId}, memberId: {memberId}");

                    return uncat.Id;
                }
            }
            else
            {
                var dimValue = GetFlatDimension(item).ToList()
                    .FirstOrDefault(x => x.Id == Math.Abs(memberId));
                if (dimValue == null)
                    throw new Exception($"Dimension Element was missing: {type.ToString()}, memberId: {memberId}");

                var uncat = dimValue.DimensionValues.FirstOrDefault(x => x.IsUncategorized);
                if (uncat == null)
                    throw new Exception($"Dimension Element was missing: {type.ToString()}, entityId: {entityId}, memberId: {memberId}");

                if (idType == UncategorizedIdTypeEnum.ParentIdUsedForDataQuery)
                {
                    return Math.Abs(uncat.Id);
                }
                if (idType == UncategorizedIdTypeEnum.IdStoredInMetadata)
                {
                    return uncat.Id;
                }
            }
        }
        else if (type is EntityType.Level)
        {
            // Levels ignore entityId and have no zero case: the level with id |memberId| is found
            // in the flattened tree and its first uncategorized child is used.
            var item = GetFlatLevels().ToList()
                .FirstOrDefault(x => x.Id == Math.Abs(memberId));
            if (item == null)
                throw new Exception($"Level Element was missing: {type.ToString()}, memberId: {memberId}");

            
            var uncat = item.Levels.FirstOrDefault(x => x.IsUncategorized);
            if (uncat == null)
                throw new Exception($"Level Element was missing: {type.ToString()}, entityId: {entityId}, memberId: {memberId}");

            if (idType == UncategorizedIdTypeEnum.ParentIdUsedForDataQuery)
            {
                return Math.Abs(uncat.Id);
            }
            if (idType == UncategorizedIdTypeEnum.IdStoredInMetadata)
            {
                return uncat.Id;
            }

        }

        return -1;
    }

    /// <summary>
    /// Finds the dimension-attribute dimension with this entity id and caches its owner's EntityId.
    /// An id with no such dimension ends in a NullReferenceException, and nothing is cached.
    /// </summary>
    public int GetDimensionIdFromAttributeId(int attributeEntityId)
    {
        if (!_dimensionIdFromAttributeIdCache.ContainsKey(attributeEntityId))
        {
            _dimensionIdFromAttributeIdCache[attributeEntityId] = GetDimensions()
                .FirstOrDefault(x => x.Type == AdaptiveDimensionType.DimensionAttribute 
                                    && x.EntityId == attributeEntityId).BaseDimension.EntityId;
        }

        return _dimensionIdFromAttributeIdCache[attributeEntityId];
        
    }

    /// <summary>
    /// Returns null rather than throwing when no dimension has this internal id.
    /// </summary>
    public AdaptiveDimension? GetDimensionByInternalId(string internalId)
    {
        return _dimensions.FirstOrDefault(x => x.InternalId == internalId);
    }

    /// <summary>
    /// A null or empty rule list gives an empty result. Rules of type None are skipped, Manual
    /// rules map their three selection lists to the matching element security types, and Attribute
    /// rules grant each element under the chosen attribute element as a single element. The given
    /// metadata is used only to resolve attribute rules.
    /// </summary>
    public static List<DimensionSecurity> GetDimensionSecurity(AdaptiveMetadata unsecuredAdaptiveMetadata, List<SaveAdaptiveAccessRule> accessRules)
    {
        var result = new List<DimensionSecurity>();
  
        if (accessRules == null || !accessRules.Any()) return result;
        
        foreach (var rule in accessRules)
        {
            try
            {
                if (rule.AccessType == AccessRules.AccessTypeEnum.None) continue;
                    
                var dimSecurity = new DimensionSecurity
                {
                    DimensionName = rule.Dimension,
                    Access = new List<ElementAccessRules>()
                };

                if (rule.AccessType == AccessRules.AccessTypeEnum.Manual)
                {
                    rule.SingleElementSelection.ForEach(x =>
                    {
                        dimSecurity.Access.Add(new ElementAccessRules(x, ElementSecurityTypeEnum.SingleElement));
                    });
                        
                    rule.ElementAndChildrenSelection.ForEach(x =>
                    {
                        dimSecurity.Access.Add(new ElementAccessRules(x, ElementSecurityTypeEnum
                            .ElementAndChildren));
                    });
                        
                    rule.ElementAndDescendantsSelection.ForEach(x =>
                    {
                        dimSecurity.Access.Add(new ElementAccessRules(x, ElementSecurityTypeEnum
                            .ElementAndDescendants));
                    });

                }
                else if (rule.AccessType == AccessRules.AccessTypeEnum.Attribute)
                {
                    // Each step is null-conditional, so a missing attribute dimension or element
                    // adds no access instead of throwing.
                    var attribute = unsecuredAdaptiveMetadata
                        .GetDimensionByInternalId(rule.AttributeDimension)?
                        .GetElementById(rule.AttributeElement)?
                        .GetElementList();

                    if (attribute != null)
                    {
                        foreach (var ele in attribute)
                        {
                            dimSecurity.Access.Add(new ElementAccessRules(ele.Id, ElementSecurityTypeEnum
                                .SingleElement));
                        }
                    }
                    
                }

                // A rule that grants nothing adds no entry, so SetDimensionSecurity later sets
                // null for that dimension.
                if (dimSecurity.Access.Any())
                {
                    result.Add(dimSecurity);
                }
            }
            catch (Exception e)
            {
                // Wraps any failure with the rule's dimension name and keeps the inner exception;
                // one bad rule aborts the whole list.
                throw new Exception($"Invalid dimension security for dimension '{rule.Dimension}'", e);
            }
        }

        return result;
    }
}
