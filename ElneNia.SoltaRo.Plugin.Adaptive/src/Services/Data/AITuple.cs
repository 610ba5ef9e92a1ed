/*
 * Models one report cell as a set of coordinates, gathers them, completes them, then records the
 * cell's result. Axis elements come in through AddElements and are grouped by DimensionKey into
 * AllEntities, while date components and a single context element are held aside. Commit then
 * builds a time element from the components, adds a currency from the level, applies the context
 * to time, converts attribute coordinates of secured dimensions into dimension elements, and
 * creates the vector whose Key freezes the tuple. SetValue, SetInaccessible or SetError then
 * record the outcome, which GetStatus and GetCellValue report.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Extensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

public class AITuple
{

    private readonly AdaptiveMetadata _metadata;
    /// <summary>
    /// Null until Commit creates it. Value, IsBlank and the three setters dereference it, so they
    /// throw if called earlier, while Key reads it with ?. and stays null.
    /// </summary>
    private AIVector _tupleVector;

    public Element ContextElement { get; private set; }
    public string DimensionHash { get; private set; }

    /// <summary>
    /// Keyed by DimensionKey, so a later coordinate with the same key replaces the earlier one.
    /// </summary>
    public Dictionary<string, Coordinate> AllEntities = new();

    public string Key => _tupleVector?.Key;
    public string SheetName { get; }
    public int Row { get; }
    public int Column { get; }
    public bool ValueSet { get; private set; }
    public decimal Value => _tupleVector.Value;
    public bool IsBlank => _tupleVector.IsBlank;
    public Exception Exception { get; private set; }
    public bool IsInaccessible { get; set; }
    /// <summary>
    /// IsZeroSuppressed and HasData are exact opposites of each other.
    /// </summary>
    public bool IsZeroSuppressed => IsBlank || IsInaccessible || Value == decimal.Zero;
    public bool HasData => !IsBlank && !IsInaccessible && Value != decimal.Zero;

    public AITuple(AdaptiveMetadata metadata, string sheetName, int row, int col)
    {
        _metadata = metadata;
        SheetName = sheetName;
        Row = row;
        Column = col;
    }

    public AIElement GetElement(EntityType type, int entityId = -1)
    {
        // First throws when no coordinate matches, and the as cast yields null when the match
        // holds a rollup or other non-AIElement.
        return AllEntities.Values.First(x => x.Type == type && x.EntityId == entityId).Element as AIElement;
    }

    public void SetInaccessible()
    {

        // ValueSet is also true here, but GetStatus checks IsInaccessible first, so the cell
        // reports SECURED rather than HIT.
        IsInaccessible = true;
        ValueSet = true;
        _tupleVector.Value = decimal.Zero;
        _tupleVector.IsBlank = true;
    }

    public void SetValue(decimal value, bool isBlank)
    {

        IsInaccessible = false;
        ValueSet = true;
        _tupleVector.Value = value;
        _tupleVector.IsBlank = isBlank;
    }

    public void SetError(Exception ex)
    {
        // IsInaccessible is cleared so GetStatus reports ERROR, not SECURED.
        Exception = ex;
        IsInaccessible = false;
        ValueSet = true;
        _tupleVector.Value = decimal.Zero;
        _tupleVector.IsBlank = true;
    }

    /// <summary>
    /// At most one entry per DurationTypeId is kept, because AddCoordinateFromElements drops older
    /// components of the same duration before adding new ones.
    /// </summary>
    private readonly List<IDateComponentElement> _dateComponents = new();

    public void Commit(DateTime reportDate,
        StratumMapService stratumMapService)
    {
        // Any failure in the steps below is turned into the error state, and the catch still
        // builds the vector so SetError and the value properties can use it.
        try
        {
            // create time elements from dates
            if (!AllEntities.Values.Any(x => x.Type == EntityType.Time) && _dateComponents.Any())
            {
                // Only runs when no explicit Time coordinate exists, so a Time element from an
                // axis wins over date components.
                var timeElement = stratumMapService.GetTimeFromComponents(reportDate,
                    _dateComponents);

                AddCoordinateFromElements(timeElement);
            }

            // Runs before the validity check, and throws when no Level coordinate exists unless a
            // Currency one is already present.
            SetLevelBasedCurrency();

            if (IsValid() && ContextElement != null)
            {
                var time = AllEntities.Values.FirstOrDefault(x => x.Type == EntityType.Time);

                if (time == null)
                    throw new Exception("Missing Time Element");

                time.SetContext(_metadata.StratumMap, ContextElement);
            }

            // Conversions run in order: account attributes, then level attributes, then each
            // dimension. Once one reports an invalid combination, the rest are skipped.
            var inaccessible = false;

            inaccessible |=
                ConvertAttributesToDimension(EntityType.AccountAttribute, EntityType.Account, -1);

            if (!inaccessible)
                inaccessible |=
                    ConvertAttributesToDimension(EntityType.LevelAttribute, EntityType.Level, -1);

            // The list is built before looping because each conversion removes and adds entries in
            // AllEntities. Distinct means two attributes of dimension 7 give a single call with
            // dimId 7.
            foreach (var dimId in AllEntities.Values.Where(x => x.Type == EntityType.DimensionAttribute)
                         .ToList()
                         .Select(x => _metadata.GetDimensionIdFromAttributeId(x.EntityId))
                         .Distinct()
                         .ToList())
                if (!inaccessible)
                    inaccessible |=
                        ConvertAttributesToDimension(EntityType.DimensionAttribute, EntityType.Dimension,
                            dimId);

            // Built only after every conversion, so Key reflects the final coordinates. From here
            // on a non-empty Key makes AddElements throw.
            _tupleVector = new AIVector(AllEntities.Values.ToList());

            // Sorted keys joined with "|", so keys "b" and "a" give "a|b" in either insertion
            // order.
            DimensionHash = string.Join("|", AllEntities.Keys.OrderBy(x => x));

            // Must come after the vector exists, since SetInaccessible writes into it.
            if (inaccessible)
                SetInaccessible();
        }
        catch (Exception ex)
        {
            _tupleVector = new AIVector(AllEntities.Values.ToList());
            SetError(ex);
        }
    }

    /// <summary>
    /// If the level is a rollup whose members map to one distinct currency, that currency is used.
    /// Members with two different currencies fall back to the currency of the first output level.
    /// </summary>
    private void SetLevelBasedCurrency()
    {
        if (AllEntities.Values.FirstOrDefault(x => x.Type == EntityType.Currency) != null)
            return;

        var level = AllEntities.Values.FirstOrDefault(x => x.Type == EntityType.Level);

        if (level == null)
            throw new Exception("Missing required level element");

        if (level.Element is AIElement el)
        {
            var currencyId = _metadata.GetCurrencyForLevel(el.Id);
            // AddElements accepts this only because Key is still null during Commit.
            AddElements(new List<Element>
                { new(currencyId, EntityType.Currency, -1, false) });
        }
        else if (level.Element is AIRollupElement rollup)
        {
            var currencyIds = rollup.RollupElements.OfType<AIElement>()
                .Select(x => _metadata.GetCurrencyForLevel(x.Id))
                .Distinct().ToList();


            //aggregate level will fail, but plan and desc levels are ok, for now..... in the future, 
            //one should look to see if the other levels that roll up are the same, and use that level to get the currency
            if (currencyIds.Count != 1)
            {
                //fall back to the currency of the first level
                var levelId = _metadata.Levels.Output.Levels.First().Id;
                var currencyId = _metadata.GetCurrencyForLevel(levelId);
                AddElements(new List<Element> { new(currencyId, EntityType.Currency, -1, false) });
            }
            else
            {
                var currencyId = currencyIds.First();
                AddElements(new List<Element> { new(currencyId, EntityType.Currency, -1, false) });
            }
        }
    }

    /// <summary>
    /// Returns true only when the dimension is secured and the attributes resolve to no elements.
    /// An unsecured dimension returns false and leaves its attribute coordinates untouched. Account
    /// and level pass -1 as dimId.
    /// </summary>
    private bool ConvertAttributesToDimension(EntityType attributeType, EntityType dimensionType, int dimId)
    {
        if (!_metadata.GetDimension(dimensionType, dimId).IsSecured) return false;

        var coordinates = AllEntities.Values.Where(x => x.Type == attributeType).ToList();

        if (attributeType == EntityType.DimensionAttribute)
            coordinates = coordinates.Where(x => _metadata.GetDimensionIdFromAttributeId(x.EntityId) == dimId)
                .ToList();

        if (coordinates.Count > 0)
        {
            //grab the consolidation element if available
            var consolidationItem =
                AllEntities.Values.FirstOrDefault(x => x.Type == dimensionType && x.EntityId == dimId);

            var dimension = coordinates.FirstOrDefault();
            // The dimension is looked up from the first attribute coordinate's type and entity id.
            var elements = _metadata.GetDimension(dimension.Type, dimension.EntityId)
                .BaseDimension.ConvertAttributeToDimensionElementList(coordinates, consolidationItem);

            //implies invalid combination of attributes
            if (!elements.Any()) return true;

            // Attributes and any consolidation coordinate are removed first, so the converted
            // elements replace them rather than sit beside them.
            coordinates.ForEach(x => AllEntities.Remove(x.DimensionKey));

            if (consolidationItem != null)
                AllEntities.Remove(consolidationItem.DimensionKey);

            AddCoordinateFromElements(elements);

        }


        return false;
    }

    #region ValidationMethods

    //the Element object here is confusing.. its kind of a "dummy" design at the moment. Its used to create an actual "Element" in the context of Adaptive
    public void AddElements(List<Element> allElementsFromAxis)
    {
        // Key is non-empty only after Commit has built the vector.
        if (!string.IsNullOrEmpty(Key)) throw new Exception("Tuple can not be modified after PrepareForDistribution is called.");

        //group by the allocation key
        foreach (var grouping in allElementsFromAxis.GroupBy(x => x.DimensionKey).ToList())
        {
            var elements = grouping.ToList();

            var el = elements.First();

            //context will create a element later if its valid to do so
            if (el.EntityType == EntityType.Context)
            {
                // A single context element is kept aside for Commit to apply to time. Two or more
                // under one key throw.
                if (elements.Count == 1)
                {
                    ContextElement = el;
                    continue;
                }

                if (elements.Count > 1)
                    throw new Exception("Rollup not supported for context types");
            }

            AddCoordinateFromElements(elements);
        }
    }

    private void AddCoordinateFromElements(List<Element> elements)
    {
        var el = elements.First();

        // Date components never become coordinates; they wait in _dateComponents until Commit
        // turns them into time.
        if (el.EntityType == EntityType.Component)
        {
            var durationIds = elements.Select(x=> x.DurationTypeId).Distinct().ToList();

            //remove elements for the same duration
            _dateComponents.RemoveAll(x=> durationIds.Contains(x.DurationTypeId));

            //re-add the components to the components list.
            _dateComponents.AddRange(elements);

            return;
        }

        var newCoordinate = new Coordinate(el.EntityType, el.EntityId,
            AIBaseElement.CreateFromElements(_metadata, elements));

        AllEntities[newCoordinate.DimensionKey] = newCoordinate;
    }

    /// <summary>
    /// True only when an Account or AccountAttribute coordinate exists together with a Time
    /// coordinate.
    /// </summary>
    public bool IsValid()
    {
        if (AllEntities.Values.Any(x => x.Type is EntityType.Account or EntityType.AccountAttribute))
            return AllEntities.Values.Any(x => x.Type is EntityType.Time);

        return false;
    }

    public override string ToString()
    {
        return Key;
    }

    #endregion

    public string GetSpecificCoordinateItemKey(string key)
    {
        // Returns the stored element's Key for that DimensionKey, or null when absent.
        if (AllEntities.ContainsKey(key))
            return AllEntities[key].Element.Key;
        return null;
    }

    public Coordinate GetCoordinate(string key)
    {
        if (AllEntities.ContainsKey(key))
            return AllEntities[key];
        return null;
    }

    /// <summary>
    /// Order decides precedence: SECURED over ERROR over HIT. MISS means valid but never given a
    /// value.
    /// </summary>
    public string GetStatus()
    {
        if (IsInaccessible) return "SECURED";
        if (Exception != null) return "ERROR";
        if (ValueSet) return "HIT";
        if (IsValid()) return "MISS";
        return "INVALID";
    }

    public bool IsSuccess()
    {
        return GetStatus() == "HIT";
    }

    /// <summary>
    /// Validity is checked before ValueSet, so an invalid tuple shows "#ERROR" even when a value
    /// was set. Blank values give 0 or null depending on displayZeroForBlank.
    /// </summary>
    public object GetCellValue(decimal divisor = 0, int roundTo = 0,
        bool displayZeroForBlank = false, bool allowRounding = true)
    {
        if (!IsValid())
        {
            return "#ERROR";
        }

        if (!ValueSet)
        {
            return "n/a";
        }

        if (IsBlank && displayZeroForBlank)
            return 0;

        if (IsBlank && !displayZeroForBlank)
            return null;

        var cellValue = Value;
        // The value is divided only when rounding is allowed, roundTo is at least 2 and the divisor is non-zero.
        if (allowRounding && roundTo >= (int)SheetSpec.RoundToEnum.CurrencyInHundreds && divisor != 0)
            cellValue = cellValue / divisor;

        // This test uses the possibly divided value, but the rounding uses the raw Value. Example:
        // Value 0.00000000001 rounds to 0 at 10 places and 0 is returned. Value 50 with divisor
        // 100 gives 0.5, and because rounded 50 is not zero, 0.5 is kept.
        if (cellValue > -1 && cellValue < 1)
        {
            var decimals = 10;
            var rounded = Math.Round(Value, decimals);
            if (rounded == 0)
                cellValue = rounded;
        }

        return cellValue;
    }

    public void ValidateForInput()
    {
        // A Time coordinate with EntityId -1 must exist or First throws. It is rejected when it
        // holds an AITimeElement, the element type produced for context.
        if (AllEntities.Values.First(x => x.Type == EntityType.Time && x.EntityId == -1).Element is AITimeElement)
        {
            throw new Exception($"Context element not supported for input Row {Row} Col {Column}");
        }

        // The remaining checks require a Version coordinate and reject any attribute or rollup
        // coordinate, each naming the cell's row and column.
        if (!AllEntities.Values.Any(x => x.Type == EntityType.Version))
        {
            throw new Exception($"Version required for input Row {Row} Col {Column}");
        }

        if (AllEntities.Values.Any(x =>
                x.Type == EntityType.LevelAttribute || x.Type == EntityType.AccountAttribute ||
                x.Type == EntityType.DimensionAttribute))
        {
            throw new Exception($"Attribute not supported for input Row {Row} Col {Column}");
        }

        if (AllEntities.Values.Any(x => x.Element is AIRollupElement))
        {
            throw new Exception($"Consolidation not supported for input Row {Row} Col {Column}");
        }
    }
} 
