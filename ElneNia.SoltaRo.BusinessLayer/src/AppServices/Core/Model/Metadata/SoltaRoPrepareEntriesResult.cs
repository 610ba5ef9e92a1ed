/*
 * Prepares one batch of journal entries against a cube's configuration and an OLAP server
 * connection. FromEntries takes the batch and gathers every header and line member selection into
 * a shared members cache. ValidateMembersInJournals checks those members on the server in one call
 * and writes the results back into that cache, which ValidateStructureAndUpdateDisplayNames then
 * reads as it checks each entry's shape and rewrites its selections, marking failures invalid.
 * WipeSensitiveDataFromInvalidEntries strips the failed entries, and
 * PopulateLatestPreAndPostAdjAmountsAndAttributeValues skips them while it fetches cube cell
 * values in one batch and chains amounts across lines that share a cell.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Interfaces;
using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration;
using ElneNia.SoltaRo.BusinessLayer.Database.Model.Configuration.Metadata;
using ElneNia.SoltaRo.BusinessLayer.Utils;
using ElneNia.SoltaRo.Framework.Data.Data;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata
{
    public class SoltaRoPrepareEntriesResult
    {
        /// <summary>
        /// Logger supplied by the caller, used for the debug, warning and error traces written
        /// while cube values are collected and applied.
        /// </summary>
        ILogger abl;
        
        /// <summary>
        /// Starts with an empty entry list, an empty members cache and default options, so every
        /// public property is non-null before FromEntries is called.
        /// </summary>
        public SoltaRoPrepareEntriesResult(ILogger logger) 
        {
            abl = logger;
            Entries = new List<JournalEntryDto>();
            MembersInJournals = new SoltaRoMembersCache();
            Options = new JournalEntryPrepareOptions();
        }
        
        public List<JournalEntryDto> Entries { get; private set; }
        public SoltaRoMembersCache MembersInJournals { get; private set; }
        public JournalEntryPrepareOptions Options { get; set; }
        
        /// <summary>
        /// The caller's list itself becomes Entries, so every later step changes the caller's entry
        /// objects in place. The cache is rebuilt from scratch so members from an earlier batch are
        /// not carried over.
        /// </summary>
        public void FromEntries(List<JournalEntryDto> rawEntries)
        {
            Entries = rawEntries;
            MembersInJournals = new SoltaRoMembersCache();
            
            // Parse all entries for evil people trying to send us unvalidated member names 
            //  and take advantage of our good graces
            foreach (var entry in rawEntries)
            {
                foreach (var kvp in entry.HeaderSelections)
                {
                    // Each selection is registered with its dimension name in both dimension
                    // arguments and the selected member as value; GetMemberForDimension later
                    // looks members up with the same pattern, so the two calls must stay in step.
                    MembersInJournals.AddMember(kvp.Key, kvp.Key, kvp.Value);
                }
                foreach (var line in entry.Lines)
                {
                    foreach (var kvp in line.LineSelections)
                    {
                        MembersInJournals.AddMember(kvp.Key, kvp.Key, kvp.Value);
                    }
                }
            }
        }
        
        /// <summary>
        /// Only the members the cache reports as still needing validation are sent, in a single
        /// server call covering the whole batch; the options decide whether attributes come back
        /// and whether members are checked against a subset.
        /// </summary>
        public void ValidateMembersInJournals(CubeModel cubeConfig, IOLAPServerConnection server) 
        {
            // Query the cube to validate all the Members in the journals
            var membersToQuery = MembersInJournals.GetAllMembersNeedingValidation();
            var validationResults = server.ValidateOLAPMemberNames(
                membersToQuery, 
                cubeConfig.Dimensions.ToList(), 
                Options.IncludeAttributesInValidatedMembers,
                Options.ValidateMembersAgainstSubset);
            
            // Update the cache with the results
            foreach (var result in validationResults)
            {
                // Results go back into the cache under their dimension name, replacing the
                // unvalidated registrations so that UpdateEntryMemberNamesAndDisplayNames can read
                // their validity.
                MembersInJournals.AddMember(result.DimensionName, result.DimensionName, result);
            }
        }
        
        /// <summary>
        /// Expects ValidateMembersInJournals to have run first, because member validity is read
        /// from the cache here. An entry that fails one check gets a reason and is not checked
        /// further.
        /// </summary>
        public void ValidateStructureAndUpdateDisplayNames(CubeModel cubeConfig)
        {
            // Obtain the dimension names for the header and the line properties
            var precision = GeneralUtilities.GetJournalEntryPrecisionForJournals(cubeConfig.GetMetadata<CubeJEMetadata>().JEPrecision);
            // Session and header dimensions come first, then header-and-line dimensions, each group
            // sorted by DisplayOrder. Header-and-line dimensions are therefore expected in
            // HeaderSelections, not in LineSelections.
            var headerDimensionNames = cubeConfig.Dimensions.Where(
                    dimension => dimension.JEType is DimensionJournalEntryType.Session or DimensionJournalEntryType.Header).OrderBy(
                    dimension => dimension.DisplayOrder).Select(
                    dimension => dimension.Name).ToList();
            // Appending after the sorted session and header names keeps the groups apart: a
            // HeaderAndLine dimension with a low DisplayOrder still lands after every session and
            // header dimension.
            headerDimensionNames.AddRange(cubeConfig.Dimensions.Where(
                    dimension => dimension.JEType == DimensionJournalEntryType.HeaderAndLine).OrderBy(
                    dimension => dimension.DisplayOrder).Select(
                    dimension => dimension.Name).ToList());
            // Only line dimensions belong to a line. Every line must supply exactly these
            // keys.
            var lineDimensionNames = cubeConfig.Dimensions
                .Where(dimension => dimension.JEType is DimensionJournalEntryType.Line or DimensionJournalEntryType.LineOnly)
                .OrderBy(dimension => dimension.DisplayOrder)
                .Select(dimension => dimension.Name).ToList();

            // Every entry receives the same two list instances, so changing one entry's list would
            // change it for all entries in the batch.
            foreach (var entry in Entries)
            {
                // Configure entry object to validate against current configuration settings in this module
                entry.HeaderDimensionNames = headerDimensionNames;
                entry.LineDimensionNames = lineDimensionNames;

                // Precision comes from the cube's journal-entry metadata and is the same value for
                // every entry in the batch.
                entry.PrecisionThreshold = precision;

                // Do some structure validation against entry
                //  - Don't want crazy users sending us insane structural validations
                if (string.IsNullOrEmpty(entry.Descriptor?.Description))
                {
                    // An entry with no Descriptor or an empty Description fails here and skips the
                    // structure and member checks, so its selections stay exactly as received.
                    entry.IsInvalid = true;
                    entry.IsInvalidReason = "This journal entry is missing a Description, which is required.";
                }
                else
                {
                    var structureResult = ValidateEntryStructure(entry);
                    if (!structureResult.IsValid)
                    {
                        entry.IsInvalid = true;
                        // All structure errors are joined into one reason; continue skips the
                        // member rewrite, which would otherwise look up selections that may not
                        // line up with the dimensions.
                        entry.IsInvalidReason = $"This journal entry has a structure which does not match the current structure determined by SoltaRo configuration settings for this cube. Validation errors:\r\n" + string.Join("\r\n\t", structureResult.ErrorMessages);
                        continue;
                    }

                    // Returns the selections that failed; valid selections in the same entry have
                    // already been rewritten by the time the entry is marked invalid.
                    var setEntryMemberDisplayNamesResult = UpdateEntryMemberNamesAndDisplayNames(entry);
                    if (setEntryMemberDisplayNamesResult.Count > 0)
                    {
                        entry.IsInvalid = true;
                        entry.IsInvalidReason = $"This journal entry has {setEntryMemberDisplayNamesResult.Count} element(s) that could not be read by user: {string.Join(", ", setEntryMemberDisplayNamesResult.Select(invalidElement => invalidElement.ToString()))}";
                        continue;
                    }

                }
            }
        }
    
        /// <summary>
        /// Collects every mismatch instead of stopping at the first. The count check catches extra
        /// keys and the presence check catches missing ones: for expected [Entity, Period] and
        /// selections {Entity, Scenario} the counts match, but Period is reported missing.
        /// </summary>
        private ValidateEntryStructureResult ValidateEntryStructure(JournalEntryDto entry)
        {
            var result = new ValidateEntryStructureResult();
            
            // Check header dimensions
            if (entry.HeaderSelections.Count != entry.HeaderDimensionNames.Count)
            {
                result.IsValid = false;
                result.ErrorMessages.Add($"Header dimension count does not match header selections count. Header dimensions: {String.Join(", ", entry.HeaderDimensionNames)}, Header selections: {String.Join(", ", entry.HeaderSelections.Keys)}");
            }
            // Only dimension names are checked here; whether the selected members exist is left to
            // the batch validation against the server.
            foreach (var headerDimension in entry.HeaderDimensionNames)
            {
                if (!entry.HeaderSelections.ContainsKey(headerDimension))
                {
                    result.IsValid = false;
                    result.ErrorMessages.Add($"Header dimension {headerDimension} does not have a selection in this entry.");
                }
                // Don't check for members being valid here, these should be validated in later steps as a batch
            }
            
            // Check line dimensions
            var i = 1;
            // Lines are numbered from 1 in the messages through i, which advances once per line
            // whether or not that line failed.
            foreach (var line in entry.Lines)
            {
                if (entry.LineDimensionNames.Count != line.LineSelections.Count)
                {
                    result.IsValid = false;
                    result.ErrorMessages.Add($"Line dimension count does not match line selections count in line {i}. Line dimensions: {String.Join(", ", entry.LineDimensionNames)}, Line selections: {String.Join(", ", line.LineSelections.Keys)}");
                }
                // Each line is checked against the same expected list, so one bad line yields its
                // own messages without hiding errors on other lines.
                foreach (var lineDimension in entry.LineDimensionNames)
                {
                    if (!line.LineSelections.ContainsKey(lineDimension))
                    {
                        result.IsValid = false;
                        result.ErrorMessages.Add($"Line dimension {lineDimension} does not have a selection in this entry in line {i}.");
                    }
                    // Don't check for members being valid here, these should be validated in later steps as a batch
                }
                i++;
            }
            
            return result;
        }
        
        /// <summary>
        /// Checks each header and line selection against the cached validation results and rewrites
        /// accepted ones in place; the local function adds failures to the shared invalidResults
        /// list, which stays empty when everything resolves.
        /// </summary>
        private List<InvalidSoltaRoEntryMemberValidationResult> UpdateEntryMemberNamesAndDisplayNames(JournalEntryDto entry)
        {
            var invalidResults = new List<InvalidSoltaRoEntryMemberValidationResult>();
        
            void ValidateAndUpdateEntrySelection(Dictionary<string, string> selections)
            {
                foreach (var selection in selections)
                {
                    var member = MembersInJournals.GetMemberForDimension(selection.Key, selection.Key, selection.Value);

                    // A member missing from the cache counts the same as one the server rejected,
                    // and its selection keeps the value that was sent.
                    if (member == null || !member.MemberIsValid)
                    {
                        invalidResults.Add(new InvalidSoltaRoEntryMemberValidationResult(selection.Key, selection.Key, selection.Value));
                        continue;
                    }

                    // PrepareForReturn stores the member's display name for output; otherwise the
                    // member's name is stored.
                    if (Options.PrepareForReturn)
                    {
                        selections[selection.Key] = member.Member.DisplayName;
                    }
                    else
                    {
                        selections[selection.Key] = member.Member.Name;
                    }
                }
            }

            // Header selections are handled before the lines, so failures are listed header first,
            // then line by line.
            ValidateAndUpdateEntrySelection(entry.HeaderSelections);

            foreach (var line in entry.Lines)
            {
                ValidateAndUpdateEntrySelection(line.LineSelections);
            }

            return invalidResults;
        }
        
        /// <summary>
        /// Invalid entries keep IsInvalid and IsInvalidReason but lose their header selections,
        /// lines, and the descriptor's description and group; valid entries are left untouched.
        /// </summary>
        public void WipeSensitiveDataFromInvalidEntries()
        {
            foreach (var entry in Entries)
            {
                if (entry.IsInvalid)
                {
                    entry.HeaderSelections.Clear();
                    entry.Lines.Clear();
                    entry.Descriptor?.Description = null;
                    entry.Descriptor?.Group = null;
                }
            }
        }

        /// <summary>
        /// Runs two passes over Entries with the same index scheme. The first builds one
        /// de-duplicated list of cube cell requests; after a single server call, the second maps
        /// each line back to its cell and sets its amounts. Entries marked invalid are skipped.
        /// </summary>
        public void PopulateLatestPreAndPostAdjAmountsAndAttributeValues(CubeModel cubeConfig, IOLAPServerConnection server) 
        {
            // For each entry in Entries that needs cube values, populate the journal entry lines 
            //  with pre-adj amounts and post-adj amounts. Post-adj amounts are calculated using
            //  this formula: 
            //      Credit Account: Post-Adj Amount = Pre-Adj Amount + Credit Amount - Debit Amount
            //      Debit Account: Post-Adj Amount = Pre-Adj Amount - Credit Amount + Debit Amount

            bool DoesEntryNeedCubeValues(JournalEntryDto entry)
            {
                if (entry is null || entry.Descriptor is null || entry.IsInvalid) return false;
                // Traced case by case: Approved, Saved and Unsaved entries always qualify, and
                // Posted entries qualify when PrepareForReturn is off; every other case, including
                // Posted with PrepareForReturn on, returns the PrepareForUnpost option.
                if ((entry.Descriptor.Status != JournalEntryStatus.Posted || Options.PrepareForReturn) &&
                    entry.Descriptor.Status != JournalEntryStatus.Approved && entry.Descriptor.Status != JournalEntryStatus.Saved && 
                    entry.Descriptor.Status != JournalEntryStatus.Unsaved) return Options.PrepareForUnpost;
                return true;
            }

            string GetEntryLookupKey(int jeIndex, int lineIndex)
            {
                return $"{jeIndex}|{lineIndex}";
            }

            string GetCubeCellLookupKey(Dictionary<string, string> memberKeys)
            {
                // For example {Account: Cash, Entity: E1} gives "[Account].[Cash]|[Entity].[E1]".
                // Lines whose merged selections build the same string share one cube request and
                // one running total.
                return string.Join('|', memberKeys.Select(item => $"[{item.Key}].[{item.Value}]").ToList());
            }

            double CalculateJournalLinePostAdjValue(JournalEntryLineDto line)
            {
                // Example: pre-adj 100, credit 30, debit 10 gives 120 for a credit account and 80
                // for a debit account.
                return line.IsCreditAccount ? line.PreAdjAmount + line.CreditAmount - line.DebitAmount : line.PreAdjAmount - line.CreditAmount + line.DebitAmount;
            }

            // The account dimension and its account-type attribute are passed with the requests;
            // each returned cell carries CrAsNegative, which is copied into the line's
            // IsCreditAccount.
            var accountTypeMetadata = cubeConfig.GetMetadata<AccountDimensionMetadata>();
            // Used only at the end, to infer the credit flag on posted entries that do not need
            // cube values.
            var precision = GeneralUtilities.GetJournalEntryPrecisionForJournals(cubeConfig.GetMetadata<CubeJEMetadata>().JEPrecision);

            // Cache the value requests
            List<SoltaRoCubeCellQueryDto> valueRequestCache = [];
            // The set stops the same cell being requested twice, while valueRequestCache keeps the
            // requests in first-seen order.
            HashSet<string> uniqueValueRequestCache = [];
            // To retrieve the results back from the cache results, need a way to get from an entry's index+line index to the reference id key
            Dictionary<string, string> entryDetailsCacheIndex = [];

            // Counts every entry, whether or not it needs values, and is reset before the second
            // pass so both passes build identical position keys.
            var indexer = 0;
            abl.LogDebug($"Begin collecting cube value requests from entry batch.");
            foreach (var entry in Entries)
            {
                if (DoesEntryNeedCubeValues(entry))
                {
                    var lineIndexer = 0;
                    foreach (var line in entry.Lines)
                    {
                        // Merge the header and the line selections into a single set     
                        Dictionary<string, string> cubeRequestSelections = new Dictionary<string, string>(entry.HeaderSelections);
                        // Header selections are copied first; TryAdd keeps the header's member
                        // when a line repeats the same dimension.
                        foreach (var item in line.LineSelections)
                        {
                            cubeRequestSelections.TryAdd(item.Key, item.Value);
                        }

                        // Generate an entry lookup key based on this iteration - this tells us how to look up the cube cell based on this entry
                        var currentEntryKey = GetEntryLookupKey(indexer, lineIndexer);
                        var currentEntryCubeCellValueKey = GetCubeCellLookupKey(cubeRequestSelections);
                        // Query the cube to get the values
                        if (uniqueValueRequestCache.Add(currentEntryCubeCellValueKey))
                        {
                            valueRequestCache.Add(new SoltaRoCubeCellQueryDto { MemberNames = cubeRequestSelections, ReferenceId = currentEntryCubeCellValueKey });
                            abl.LogDebug($"Adding cube cell request for entry {indexer}, line {lineIndexer}: {currentEntryCubeCellValueKey}.");
                        }
                        // Every visited line records its cell key, even when its request was a
                        // duplicate, so the second pass can find it.
                        entryDetailsCacheIndex.TryAdd(currentEntryKey, currentEntryCubeCellValueKey);
                        
                        lineIndexer++;
                    }
                }
                indexer++;
            }

            
            abl.LogDebug($"Finished collecting cube value requests from entry batch. Found {valueRequestCache.Count} items referenced.");
            abl.LogDebug($"Retrieve {valueRequestCache.Count} cells from cube '{cubeConfig.Name}'.");
            // One server call fetches every requested cell for the whole batch.
            var cubeValueResults = server.GetOLAPCubeValues(cubeConfig.Name, accountTypeMetadata.DimensionName, accountTypeMetadata.AccountTypeAttribute, valueRequestCache);
            abl.LogDebug($"Finished retrieving {valueRequestCache.Count} cells from cube '{cubeConfig.Name}'.");
            // A null or empty result leaves every line untouched, including the credit-flag
            // inference for posted entries below.
            if (cubeValueResults?.Count > 0)
            {
                            
                // ToDictionary throws if the server returns the same OriginalReferenceId twice.
                Dictionary<string, SoltaRoCubeCellValueDto> cvResults = cubeValueResults.ToDictionary(value =>
                    value.OriginalReferenceId, value => value);
                            
                // Holds the latest post-adj amount per cell key, so a later line on the same cell
                // starts from the earlier line's result instead of the raw cube value.
                Dictionary<string, double> runningTotals = new();
                            
                indexer = 0;
                foreach (var item in Entries)
                {
                    if (DoesEntryNeedCubeValues(item))
                    {
                        abl.LogDebug($"Entry '{item.Descriptor?.EntryNumber}' requires cube values. Retrieving...");
                        
                        var lineIndexer = 0;
                        foreach (var line in item.Lines)
                        {
                            abl.LogDebug($"Begin retrieving cube values for '{item.Descriptor?.EntryNumber}' line '{lineIndexer}'.");
                            // Generate an entry lookup key based on this iteration - this tells us how to look up the cube cell results
                            //  based on this entry
                            var currentEntryKey = GetEntryLookupKey(indexer, lineIndexer);
                            abl.LogDebug($"JE Line lookup key: {currentEntryKey}.");
                            
                            if (entryDetailsCacheIndex.TryGetValue(currentEntryKey, out var cachedValueKey))
                            {
                                abl.LogDebug($"Found cube cell value key for '{item.Descriptor?.EntryNumber}' line '{lineIndexer}': {cachedValueKey}");
                                
                                if (cvResults.TryGetValue(cachedValueKey, out var cresult))
                                {
                                    if (cresult.ValueType == CubeValueType.Numeric)
                                    {
                                        abl.LogDebug($"Found valid cube cell value at key '{cachedValueKey}': {cresult.NumericValue}");
                                        
                                        abl.LogDebug($"Check key '{cachedValueKey}' matches original reference id '{cresult.OriginalReferenceId}'.");
                                        if (runningTotals.TryAdd(cresult.OriginalReferenceId, cresult.NumericValue))
                                        {
                                            abl.LogDebug($"Updating line pre-adj value key for '{item.Descriptor?.EntryNumber}' line '{lineIndexer}': NEW {cresult.NumericValue}. IsReadOnly: {cresult.IsReadOnly}; IsCreditAccount: {cresult.CrAsNegative}.");

                                            line.IsReadOnly = cresult.IsReadOnly;
                                            line.IsCreditAccount = cresult.CrAsNegative;
                                            line.PreAdjAmount = cresult.NumericValue;
                                            
                                            abl.LogDebug($"Updating line pre-adj value key for '{item.Descriptor?.EntryNumber}' line '{lineIndexer}': NEW {cresult.NumericValue}");
                                        }
                                        else
                                        {
                                            abl.LogDebug($"Updating line pre-adj value key for '{item.Descriptor?.EntryNumber}' line '{lineIndexer}': RUNNING TOTAL {cresult.NumericValue} -> {runningTotals[cresult.OriginalReferenceId]}");

                                            line.IsReadOnly = cresult.IsReadOnly;
                                            line.IsCreditAccount = cresult.CrAsNegative;
                                            line.PreAdjAmount = runningTotals[cresult.OriginalReferenceId];
                                        }
                                        line.PostAdjAmount = CalculateJournalLinePostAdjValue(line);
                                        // Stored back so the next line on this cell chains from
                                        // this line's result.
                                        runningTotals[cresult.OriginalReferenceId] = line.PostAdjAmount;

                                        abl.LogDebug($"Updating post adj amount and cache for '{item.Descriptor?.EntryNumber}' line '{lineIndexer}': {line.PostAdjAmount} -> {cresult.OriginalReferenceId}");
                                        
                                    }
                                    else
                                    {
                                        // A non-numeric cell makes the line read-only, a debit
                                        // account and pre-adj 0; its PostAdjAmount and the running
                                        // total for the cell are not updated.
                                        abl.LogWarning($"Non-numeric value retrieved and will be ignored: " + cachedValueKey + " => " + cresult.StringValue);
                                        line.IsReadOnly = true;
                                        line.IsCreditAccount = false;
                                        line.PreAdjAmount = 0;
                                    }
                                }
                                else
                                {
                                    abl.LogError($"Could not find cube cell key in list of returned values: {cachedValueKey}.");
                                    // A missing cell result stops the whole batch; lines already
                                    // processed keep their new amounts.
                                    throw new KeyNotFoundException($"Could not find cube cell key in list of returned values: {cachedValueKey}.");
                                }
                            }
                            else
                            {
                                abl.LogError($"Could not find cube cell key for entry lookup key: {currentEntryKey}.");
                                // Reached only if the second pass visits a line the first pass did
                                // not index, such as when eligibility or the lines changed in
                                // between.
                                throw new InvalidOperationException($"Could not find cube cell key for entry lookup key: {currentEntryKey}.");
                            }
                            
                            abl.LogDebug($"Finished retrieving cube values for '{item.Descriptor?.EntryNumber}' line '{lineIndexer}'.");
                            lineIndexer++;
                        }

                        abl.LogDebug($"Finished retrieving cube values for '{item.Descriptor?.EntryNumber}' requires cube values.");

                    }
                    else if (item.Descriptor?.Status == JournalEntryStatus.Posted)
                    {
                        // Posted entries that do not need cube values keep their stored amounts;
                        // only the credit flag is inferred from them.
                        foreach(var line in item.Lines)
                        {
                            // Example: pre 100, credit 30, debit 0, stored post 130; the debit
                            // formula gives 70, the difference 60 exceeds precision, so the line
                            // is marked credit, whereas a stored post of 70 gives 0 and marks it
                            // debit.
                            line.IsCreditAccount = Math.Abs(line.PostAdjAmount - (line.PreAdjAmount - line.CreditAmount + line.DebitAmount)) > precision;
                        }
                    }

                    // Advances for every entry, in step with the first pass, so position keys line
                    // up.
                    indexer++;
                }
            }
        }
    }
}
