/*
 * Caches an Adaptive time structure and turns report dates and date components into period ids.
 * The structure is a chain of strata, reached by following each stratum's Stratum property, plus a
 * tree of periods. Load must run first: it stores the root stratum and periods and fills a map
 * from each stratum id in the chain to that stratum's periods, and every lookup reads that map or
 * walks the same chain. GetCalenderItem turns one component, or a base component paired with a
 * finer one, into a single period id. GetTimeFromComponents combines those ids across strata,
 * keeping only periods that sit under the selected coarser periods. Failures throw a plain
 * Exception with a message, many of which tell the user to set the report date in the Book Filters
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;
using ElneNia.Utils.Static.LinqExtensions.Net6;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata
{
    
    public class StratumMapService : IStratumMapService
    {
        public List<AIPeriod> RootPeriods { get; set; }
        public AIStratum RootStratum { get; set; }

        /// <summary>
        /// Maps each stratum id in the chain to its periods, in the order Flatten yields them;
        /// offset arithmetic elsewhere treats list positions as period order, so it depends on that
        /// order.
        /// </summary>
        readonly Dictionary<int, List<AIPeriod>> _stratumMap = new();

        public StratumMapService()
        {

        }


        /// <summary>
        /// Loads the models cache with all the reporting context and time-structure details.
        /// </summary>
        /// <param name="stratum"></param>
        /// <param name="rootPeriods"></param>
        public void Load(AIStratum stratum, List<AIPeriod> rootPeriods)
        {
            // Loading again overwrites the entries for strata in the new chain but leaves entries
            // for strata that are no longer in it.
            RootPeriods = rootPeriods;
            RootStratum = stratum;

            var thisStratum = stratum;
            // Flattening over each period's Periods collection gives one list across all tree
            // levels, which is then split by StratumId so each stratum's list holds only its own
            // periods.
            var allPeriods = rootPeriods.Flatten(x => x.Periods).ToList();
            while (thisStratum != null)
            {
                _stratumMap[thisStratum.Id] = allPeriods.Where(x => x.StratumId == thisStratum.Id).ToList();
                // Stratum is the next link of the chain; the loop ends when it is null.
                thisStratum = thisStratum.Stratum;
            }
        }

        /// <summary>
        /// Get all the Periods loaded for a given Stratum[id]
        /// </summary>
        /// <param name="stratumId"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<AIPeriod> GetPeriodsByStratumId(int stratumId)
        {
            if (!_stratumMap.ContainsKey(stratumId)) throw new Exception($"Missing stratum for id '{stratumId}'");
            // Returns the cached list itself, so a caller that changes it changes the map.
            return _stratumMap[stratumId];
        }

        public AIPeriod GetPeriodById(int periodId)
        {
            // Searches the stratum lists in dictionary enumeration order and returns the first
            // period with the id; the search is a linear scan over every loaded period.
            foreach (var item in _stratumMap)
            {
                var foundItem = item.Value.FirstOrDefault(x => x.Id == periodId);
                if (foundItem != null)
                {
                    return foundItem;
                }
            }
            throw new Exception($"Unable to find period '{periodId}'");
        }

        /// <summary>
        /// A AIStratum may or may not have a parent stratum, so in HRM we
        /// find a stratum adjacent to another stratum we will get a Stratum, or null
        /// According to https://adaptiveplanning-en.gitbook.io/open-api/p-stratum-meta_stratum-get if
        /// the stratum receives a null parent this object will be empty {}
        ///
        /// AIStratum object with the tree built out using the PeriodId 'children Periods.', so this can not return a simple select by Id.
        /// </summary>
        /// <param name="stratumId"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public AIStratum GetStratumById(int stratumId)
        {
            // Walks the chain from RootStratum, so only strata reachable from the root are found;
            // before Load, RootStratum is null, the loop ends at once and the exception is thrown.
            for (var startum = RootStratum; startum != null; startum = startum.Stratum)
            {
                if (startum.Id == stratumId)
                {
                    return startum;
                }
            }
            throw new Exception($"Unable to find stratum for '{stratumId}'");
        }

        /// <summary>
        /// Given the period, return the most recent period that is &lt; the parameter
        /// </summary>
        /// <param name="period"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public AIPeriod GetPreviousPeriod(AIPeriod period)
        {
            // Indexes the map directly, so a period whose StratumId was never loaded raises
            // KeyNotFoundException instead of the message below; the neighbouring period itself
            // comes from GetPrevious on that stratum's list.
            var foundPeriod = _stratumMap[period.StratumId].GetPrevious(period);
            if (foundPeriod == null) throw new Exception($"Can not load previous period for '{period.Id}'");
            return foundPeriod;
        }


        public int GetDefaultPeriodInputLevel()
        {
            // Returns the Level of the first stratum in the chain, starting at the root, whose
            // IsDefault is set.
            for (var startum = RootStratum; startum != null; startum = startum.Stratum)
            {
                if (startum.IsDefault)
                {
                    return startum.Level;
                }

            }
            throw new Exception("Can not find input level stratum");
        }

        /// <summary>
        /// Gets the offset relative AIPeriod given this offset, a reportDate & durationTypeId.
        /// </summary>
        /// <param name="reportDate"></param>
        /// <param name="durationTypeId"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public AIPeriod GetRelativePeriodWithOffset(DateTime reportDate, int durationTypeId, int offset)
        {

            // Duration type ids map to strata by subtracting 100, e.g. 102 becomes stratum 2, so
            // any id at or below 100 has no stratum.
            if (durationTypeId < 101)
            {
                throw new Exception($"Unknown durationTypeId Id '{durationTypeId}'");
            }
            var stratumId = durationTypeId - 100;
            var periodsOnStratum = GetPeriodsByStratumId(stratumId);

            if (periodsOnStratum == null)
            {
                throw new Exception($"Unable to find relative period for: {durationTypeId}");
            }

            if (reportDate == DateTime.MinValue)
            {
                throw new Exception($"ReportDate was not set. Set this in the Book >> Filters screen");
            }


            // Using the reportDate, this efectivly gets
            var currentPeriod = periodsOnStratum.FirstOrDefault(x => x.Start <= reportDate && x.End > reportDate);
            // The current period is the one whose Start is at or before reportDate and whose End
            // is after it, so a date equal to a period's End belongs to the next period.
            if (currentPeriod == null)
            {
                throw new Exception($"ReportDate falls out of range. Set this in the Book >> Filters screen");
            }
            // Negative results clamp to the first period, while overshooting the end throws: with
            // the current period at index 5, offset -2 gives index 3, offset -8 gives index 0, and
            // offset +10 on a 12-period list throws.
            var currentIndex = Math.Max(0, periodsOnStratum.IndexOf(currentPeriod) + offset);
            if (currentIndex >= periodsOnStratum.Count)
            {
                throw new Exception($"ReportDate offset falls out of range. Set this in the Book >> Filters screen");
            }
            return periodsOnStratum[currentIndex];
        }

        /// <summary>
        /// Resolves one component on its own stratum: a relative component counts Offset periods
        /// from the period holding reportDate, while an absolute one uses Offset as a 1-based
        /// position, so Offset 1 is the first period on the stratum.
        /// </summary>
        private int GetCalenderItem(DateTime reportDate, IDateComponentElement baseComponentElement)
        {

            if (reportDate == DateTime.MinValue)
            {
                throw new Exception($"ReportDate was not set. Set this in the Book >> Filters screen");
            }

            var stratumId = baseComponentElement.DurationTypeId - 100; // Context DurationTypeIds are 100+ , so we can ar  that back to Adatives stratumId
            var periodsOnStratum = GetPeriodsByStratumId(stratumId);

            if (periodsOnStratum == null)
            {
                throw new Exception($"Unable to find relative period for: {baseComponentElement.DurationTypeId}");
            }
            // Using the reportDate, this efectivly gets

            var currentPeriod = periodsOnStratum.FirstOrDefault(x => x.Start <= reportDate && x.End > reportDate);
            if (currentPeriod == null)
            {
                throw new Exception($"ReportDate falls out of range. Set this in the Book >> Filters screen");
            }

            if (baseComponentElement.IsRelative)
            {
                var index = baseComponentElement.Offset;
                var currentIndex = periodsOnStratum.IndexOf(currentPeriod);
                // E.g. with the current period at index 4, Offset -1 gives the period at index 3.
                return  periodsOnStratum[currentIndex + index].Id;
                
            }

            var absIndex = baseComponentElement.Offset - 1;
            return  periodsOnStratum[absIndex].Id;
        }

        /// <summary>
        /// Resolves a finer (micro) component paired with its base component and returns a period
        /// on the micro stratum; the four branches below cover each mix of relative and absolute
        /// base and micro components.
        /// </summary>
        private int GetCalenderItem(DateTime reportDate, IDateComponentElement baseComponentElement, IDateComponentElement microComponentElement)
        {

            if (reportDate == DateTime.MinValue)
            {
                throw new Exception($"ReportDate was not set. Set this in the Book >> Filters screen");
            }

            var stratumId = baseComponentElement.DurationTypeId - 100; // Context DurationTypeIds are 100+ , so we can ar  that back to Adatives stratumId
            var periodsOnStratum = GetPeriodsByStratumId(stratumId);

            if (periodsOnStratum == null)
            {
                throw new Exception($"Unable to find relative period for: {baseComponentElement.DurationTypeId}");
            }
            // Using the reportDate, this efectivly gets the current year

            var currentPeriod = periodsOnStratum.FirstOrDefault(x => x.Start <= reportDate && x.End > reportDate);
            if (currentPeriod == null)
            {
                throw new Exception($"ReportDate falls out of range. Set this in the Book >> Filters screen");
            }

            // micro elements may not necessarily exist on the same stratum as baseComponentElement, so we get the periods for the micro periods stratum
            var stratumIdForMicro = microComponentElement.DurationTypeId - 100;
            // The current micro period is found by the same Start/End test on reportDate,
            // independently of the base period.
            var microPeriods = GetPeriodsByStratumId(stratumIdForMicro);
            var currentMicroPeriod = microPeriods.FirstOrDefault(x => x.Start <= reportDate && x.End > reportDate);
            if (currentMicroPeriod == null)
            {
                throw new Exception($"ReportDate falls out of range. Set this in the Book >> Filters screen");
            }

            if (baseComponentElement.IsRelative)
            {


                var index = baseComponentElement.Offset;
                if (microComponentElement.IsRelative)
                {
                    // e.g. Next.FiscalYear with Prior.FiscalQuarter
                    // it's possible that +year is different monthly and quarterly, this fails.
                    var microCousinIndex = currentMicroPeriod.CousinsFromCommonAncestorAtStratum(stratumId);
                    // Converts the base offset into micro steps by multiplying it by the count
                    // from CousinsFromCommonAncestorAtStratum, then adds the micro offset: with a
                    // count of 4, base offset 1 and micro offset -1, the result is 3 steps forward
                    // from the current micro period in the flat micro list.
                    var newMonthOffset = microComponentElement.Offset + index * microCousinIndex.Count; //  prior.month+ next.month (stratum diff) year+1 (0) + -2*12
                    var newMonthIndex = microPeriods.IndexOf(currentMicroPeriod) + newMonthOffset;
                    if (newMonthIndex >= microPeriods.Count || newMonthIndex < 0)
                    {
                        throw new Exception($"ReportDate offset falls out of range. Set this in the Book >> Filters screen");
                    }
                    return microPeriods[newMonthIndex].Id;
                }
                else
                {
                    // The absolute micro offset is 1-based within the shifted base period's micro
                    // periods, so base offset 1 and micro offset 2 pick the second micro period of
                    // the next base period.
                    var absIndex = microComponentElement.Offset - 1;
                    var currentIndex = periodsOnStratum.IndexOf(currentPeriod);
                    if (currentIndex + index >= periodsOnStratum.Count)
                    {
                        throw new Exception("Relative index exceeds period list, there is no time element for this relative period (indexOfCurrentYear absolute)");
                    }
                    return periodsOnStratum[currentIndex + index].GetPeriodsForStratum(stratumIdForMicro)[absIndex].Id;
                }
            }
            else
            {
                // The absolute base offset is 1-based into the base stratum list, e.g. Offset 1
                // picks the first period.
                var absIndex = baseComponentElement.Offset - 1;
                if (absIndex >= periodsOnStratum.Count)
                {
                    throw new Exception("Relative index exceeds period list, there is no time element for this relative period (baseIndex)");
                }
                var periodOnSingleMicroStratum = periodsOnStratum[absIndex].GetPeriodsForStratum(stratumIdForMicro);

                if (microComponentElement.IsRelative)
                {
                    var newMicroMonthOffset = microComponentElement.Offset;
                    // Keeps the current micro period's position inside the current base period,
                    // shifts it by the micro offset and applies that position to the chosen base
                    // period; e.g. with quarters as the micro stratum, being in the third quarter
                    // now (index 2) with offset +1 picks the fourth quarter of the chosen base
                    // period.
                    var newMonthIndex = currentPeriod.GetPeriodsForStratum(stratumIdForMicro).IndexOf(currentMicroPeriod) + newMicroMonthOffset;
                    if (newMonthIndex >= periodOnSingleMicroStratum.Count || newMonthIndex < 0)
                    {
                        throw new Exception("Relative index exceeds period list, there is no time element for this relative period (newMonthIndex relative)");
                    }
                    return periodOnSingleMicroStratum[newMonthIndex].Id;
                }
                else
                {
                    // With both offsets absolute, micro Offset 2 picks the second micro period of
                    // the chosen base period.
                    var newMonthIndex = microComponentElement.Offset - 1;
                    if (newMonthIndex >= periodOnSingleMicroStratum.Count)
                    {
                        throw new Exception("Relative index exceeds period list, there is no time element for this relative period (newMonthIndex absolute)");
                    }
                    return periodOnSingleMicroStratum[newMonthIndex].Id;
                }
            }
        }

        private List<AIPeriod> GetDescendentPeriodsForStratum(int periodId, int durationTypeId)
        {
            if (durationTypeId < 101)
            {
                throw new Exception($"Unknown durationTypeId Id '{durationTypeId}'");
            }
            var stratumId = durationTypeId - 100;
            // Returns the periods under periodId that lie on the stratum for durationTypeId, as
            // given by GetPeriodsForStratum.
            var period = GetPeriodById(periodId);
            return period.GetPeriodsForStratum(stratumId);
        }

        /// <summary>
        /// Given a reportDate & a AI dateComponents, this calculates the corssection of periods.
        /// </summary>
        /// <param name="reportDate"></param>
        /// <param name="dateComponents"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public List<Element> GetTimeFromComponents(DateTime reportDate, List<IDateComponentElement> dateComponents)
        {
            // Only components on the root stratum act as bases; a component on another stratum is
            // used only when its ParentDurationTypeId names a base's duration type, and all others
            // are ignored.
            var rootDurationTypeId = RootStratum.Id + 100; // Caption stratum' are always row
            var baseComponents = dateComponents.Where(x => x.DurationTypeId == rootDurationTypeId).ToList();
            // Collects resolved period ids per duration type id; several components on one
            // duration type add several ids to its list.
            var types = new Dictionary<int, List<int>>();
            foreach (var baseDatePartNode in baseComponents)
            {
                var baseDurationId = baseDatePartNode.DurationTypeId;
                if (!types.ContainsKey(baseDurationId))
                {
                    types[baseDurationId] = new List<int>();
                }
                var baseCalenderItem = GetCalenderItem(reportDate, baseDatePartNode);
                types[baseDurationId].Add(baseCalenderItem);
                // Micro ids are resolved against this particular base, so two base components with
                // micro children add one micro id per pairing.
                var microElements = dateComponents.Where(x => x.ParentDurationTypeId == baseDatePartNode.DurationTypeId).ToList();
                if (microElements.Any())
                {
                    foreach (var microPeriodNode in microElements)
                    {
                        var microDurationId = microPeriodNode.DurationTypeId;
                        var microCalenderItem = GetCalenderItem(reportDate, baseDatePartNode, microPeriodNode);
                        if (!types.ContainsKey(microDurationId))
                        {
                            types[microDurationId] = new List<int>();
                        }
                        types[microDurationId].Add(microCalenderItem);
                    }
                }
            }

            // Orders duration types from the highest id to the lowest and filters each level by
            // the one before it; this relies on each higher id naming a stratum above the next
            // one, since descendants of the higher level's periods are looked up at the lower
            // level.
            var durationTypes = types.Keys.OrderByDescending(x => x).ToList();
            for (int i = 0; i < durationTypes.Count - 1; i++)
            {
                var currentDurationId = durationTypes[i];
                var nextDurationId = durationTypes[i + 1];

                var currentPeriods = types[currentDurationId];
                var nextDurationPeriods = currentPeriods.SelectMany(x => GetDescendentPeriodsForStratum(x, nextDurationId)).Select(x => x.Id).ToList();
                var otherPeriod = types[nextDurationId];

                // Intersect also drops duplicate ids. E.g. a base id 10 with lower-level ids 21
                // and 35, where the children of 10 at that level are 21 to 24, leaves only 21; an
                // empty result throws.
                var filteredSelectUnion = otherPeriod.Intersect(nextDurationPeriods).ToList();
                if (!filteredSelectUnion.Any())
                {
                    throw new Exception($"A Time period can not be resolved for this location. Period(s): {string.Join(", ", otherPeriod)} do not exist as children to parent period(s): {string.Join(", ", currentPeriods)} ");
                }
                // Replacing the list means the next pair is filtered against these already
                // narrowed ids.
                types[nextDurationId] = filteredSelectUnion;
            }

            // No components leave no keys and return an empty list; with a single duration type
            // the loop does nothing and its ids are returned unfiltered.
            if (!durationTypes.Any())
            {
                return new List<Element>();
            }

            // The lowest duration type id is the finest level and becomes the result, with one
            // Time element per id.
            return types[durationTypes.Last()].Select(x => new Element(x, EntityType.Time)).ToList();
        }

        public AIStratum GetStratum(Element element) // Interesting to do Time.Stratum from within the element 
        {

            // Time elements carry a period id, so their stratum comes from the period's own
            // GetStratum given this service; Context elements carry a duration type id, which is
            // mapped back to a stratum by subtracting 100.
            if (element.EntityType == EntityType.Time)
            {
                return GetStratumForPeriod(element);
            }
            else if (element.EntityType == EntityType.Context)
            {
                var stratumId = element.DurationTypeId - 100;
                return GetStratumById(stratumId);
            }
            else
            {
                throw new Exception("Get Stratum is only valid for Time and Context Elements");
            }
        }

        private AIStratum GetStratumForPeriod(Element element)
        {
            if (element.EntityType != EntityType.Time)
            {
                throw new Exception("Get Period is only valid for Time Elements");
            }
            var period = GetPeriodById(element.Id);
            return period.GetStratum(this);
        }
    }
}
