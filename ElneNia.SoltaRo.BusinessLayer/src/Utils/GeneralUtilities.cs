/*
 * Static helpers for journal entries: they turn a decimal-place count into a tolerance, split
 * entry numbers on "/", validate and compare entry structure, detect blank lines and compare
 * dotted version strings. CompareJournalEntries runs BasicValidateJournalStructure on both entries
 * first, and its later per-line indexing and selection lookups depend on the count checks done
 * there.
 */
using System;
using System.Globalization;
using System.Linq;
using ElneNia.SoltaRo.Framework.Data.Journals;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Utils;

public static class GeneralUtilities
{
    private const string JePrefixSuffixDelimeter = "/";

    public static double GetJournalEntryPrecisionForJournals(int precisionDecimalPlaces)
    {
        // For example, 2 gives 1/100 = 0.01 and 0 gives 1. A negative count gives values above 1,
        // e.g. -1 gives 10.
        return 1 / Math.Pow(10, precisionDecimalPlaces);
    }

    /// <summary>
    /// Splits at the first "/": "AB/12" gives "AB" and "12", "AB/C/D" gives "AB" and "C/D", "/12"
    /// gives "" and "12", and "AB/" gives "AB" and "". Text without "/" becomes the whole prefix
    /// with an empty suffix. A null entryNumber throws on Contains.
    /// </summary>
    public static void SplitEntryNumberPrefixAndSuffix(string entryNumber, out string entryNumberPrefix, out string entryNumberSuffix)
    {
        if (entryNumber.Contains(JePrefixSuffixDelimeter) && entryNumber.Length != 1)
        {
            entryNumberPrefix = entryNumber.Substring(0, entryNumber.IndexOf(JePrefixSuffixDelimeter, StringComparison.Ordinal));
            entryNumberSuffix = entryNumber.Substring(entryNumber.IndexOf(JePrefixSuffixDelimeter, StringComparison.Ordinal) + 1);
        }
        else if (!entryNumber.Contains(JePrefixSuffixDelimeter))
        {
            entryNumberPrefix = entryNumber;
            entryNumberSuffix = "";
        }
        else
        {
            // This is reached only when entryNumber is exactly "/".
            entryNumberPrefix = "";
            entryNumberSuffix = "";
        }
    }

    public static bool CompareJournalEntries(JournalEntryDto jrnlEntry1, JournalEntryDto jrnlEntry2)
    {

        //basic null checks
        if (!BasicValidateJournalStructure(jrnlEntry1) || !BasicValidateJournalStructure(jrnlEntry2))
        {
            return false;
        }

        // Description must match exactly. A null Group is treated the same as an empty one.
        if (jrnlEntry1.Descriptor.Description != jrnlEntry2.Descriptor.Description ||
            (jrnlEntry1.Descriptor.Group ?? "") != (jrnlEntry2.Descriptor.Group ?? "")) return false;

        //validate dimensions count
        if (jrnlEntry1.HeaderSelections.Count != jrnlEntry2.HeaderSelections.Count ||
            jrnlEntry1.Lines.Count != jrnlEntry2.Lines.Count)
        {
            return false;
        }

        //header level comparisons
        foreach (var keyValuePair in jrnlEntry1.HeaderSelections)
        {
            // The counts were already checked as equal, so finding every key of entry 1 in entry 2
            // with the same value means the two selection sets match.
            if (!jrnlEntry2.HeaderSelections.ContainsKey(keyValuePair.Key) ||
                jrnlEntry2.HeaderSelections[keyValuePair.Key] != keyValuePair.Value)
            {
                return false;
            }
        }

        //line level comparisons
        var precisionDelta = 0.01;

        //do some precision checking for our journal debits and credits
        precisionDelta = jrnlEntry1.PrecisionThreshold > precisionDelta ? jrnlEntry1.PrecisionThreshold : precisionDelta;
        // The delta is the largest of 0.01 and the two thresholds. For thresholds 0.001 and 0.05
        // the delta is 0.05.
        precisionDelta = jrnlEntry2.PrecisionThreshold > precisionDelta ? jrnlEntry2.PrecisionThreshold : precisionDelta;

        for (var lineCounter = 0; lineCounter < jrnlEntry1.Lines.Count; lineCounter++)
        {
            // Lines are paired by index, so the same lines in a different order compare unequal.
            // Absolute values are compared, so debits of 100 and -100 match. With a delta of 0.01,
            // amounts 10.004 and 10.0 differ by 0.004 and count as equal.
            if (Math.Abs(Math.Abs(jrnlEntry1.Lines[lineCounter].DebitAmount) - Math.Abs(jrnlEntry2.Lines[lineCounter].DebitAmount)) >= precisionDelta ||
                Math.Abs(Math.Abs(jrnlEntry1.Lines[lineCounter].CreditAmount) - Math.Abs(jrnlEntry2.Lines[lineCounter].CreditAmount)) >= precisionDelta ||
                jrnlEntry1.Lines[lineCounter].Comment != jrnlEntry2.Lines[lineCounter].Comment || 
                jrnlEntry1.Lines[lineCounter].LineSelections.Count != jrnlEntry2.Lines[lineCounter].LineSelections.Count)
            {
                return false;
            }

            // Same key-and-value match as the header check, done per line; the counts were already
            // checked as equal.
            foreach (var keyValuePair in jrnlEntry1.Lines[lineCounter].LineSelections)
            {
                if (!jrnlEntry2.Lines[lineCounter].LineSelections.ContainsKey(keyValuePair.Key) ||
                    jrnlEntry2.Lines[lineCounter].LineSelections[keyValuePair.Key] != keyValuePair.Value)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Performs a basic sanity check around the structure of the journal entry.
    /// </summary>
    /// <param name="jrnlEntry">Journal entry to examine.</param>
    /// <returns>Whether the journal entry appears to have a valid format.</returns>
    /// <remarks>This is 100% not functionally equivalent to <see cref="ValidateJournalStructure"/>; it is little more than a null/structure/empty check prior to additional splitting/merging logic.</remarks>
    public static bool BasicValidateJournalStructure(JournalEntryDto jrnlEntry)
    {
        // The null checks come first so the count checks below never dereference a missing
        // collection.
        if (jrnlEntry == null || jrnlEntry.Descriptor == null || jrnlEntry.HeaderDimensionNames == null ||
            jrnlEntry.HeaderSelections == null || jrnlEntry.Lines == null ||
            jrnlEntry.LineDimensionNames == null)
        {
            return false;
        }

        if (jrnlEntry.IsInvalid)
        {
            return false;
        }

        // An entry with no lines fails.
        if (jrnlEntry.HeaderSelections.Count != jrnlEntry.HeaderDimensionNames.Count || jrnlEntry.Lines.Count == 0)
        {
            return false;
        }

        foreach (var line in jrnlEntry.Lines)
        {
            if (line.LineSelections.Count != jrnlEntry.LineDimensionNames.Count)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks the structure on a journal entry that should always be true; should be non-critical/no side-effects.
    /// </summary>
    /// <param name="jrnlEntry">The journal entry to validate.</param>
    /// <param name="errorMessage">The relevant error message, to be used in validation failure cases.</param>
    /// <returns>Whether the journal entry structure is valid.</returns>
    public static bool ValidateJournalStructure(JournalEntryDto jrnlEntry, out string errorMessage)
    {
        // Same checks as BasicValidateJournalStructure, in the same order. It reports only the
        // first check that fails.
        if (jrnlEntry == null || jrnlEntry.Descriptor == null || jrnlEntry.HeaderDimensionNames == null ||
            jrnlEntry.HeaderSelections == null || jrnlEntry.Lines == null ||
            jrnlEntry.LineDimensionNames == null)
        {
            errorMessage = "One or more required journal entry properties is missing.";
            return false;
        }

        if (jrnlEntry.IsInvalid)
        {
            errorMessage = $"Journal entry is marked as invalid; reason: {jrnlEntry.IsInvalidReason}";
            return false;
        }

        if (jrnlEntry.HeaderSelections.Count != jrnlEntry.HeaderDimensionNames.Count)
        {
            errorMessage =
                $"Number of specified header/session elements ({jrnlEntry.HeaderSelections.Count}) does not match number of specified header dimensions ({jrnlEntry.HeaderDimensionNames.Count}).";
            return false;
        }

        if (jrnlEntry.Lines.Count == 0)
        {
            errorMessage = "The journal entry must contain at least one line.";
            return false;
        }

        for (var lineCounter = 0; lineCounter < jrnlEntry.Lines.Count; lineCounter++)
        {
            var line = jrnlEntry.Lines[lineCounter];
            if (line.LineSelections.Count != jrnlEntry.LineDimensionNames.Count)
            {
                // The reported line number is the zero-based index.
                errorMessage =
                    $"Number of specified line elements ({line.LineSelections.Count}) does not match number of specified line dimensions ({jrnlEntry.LineDimensionNames.Count}) for line number: {lineCounter}";
                return false;
            }
        }

        // On success errorMessage is null, not empty.
        errorMessage = null;
        return true;
    }

    public static string GetEntryStatusDescriptionFromValue(JournalEntryStatus statusValue)
    {
        switch (statusValue)
        {
            case JournalEntryStatus.Approved: return "Approved";
            case JournalEntryStatus.Deleted: return "Deleted";
            case JournalEntryStatus.Posted: return "Posted";
            case JournalEntryStatus.Saved: return "Saved";
            case JournalEntryStatus.Unposted: return "Unposted";
            // Any value not listed above, including an undefined numeric value, reads as
            // "Unsaved".
            default: return "Unsaved";
        }
    }

    /// <summary>
    /// Builds the delta text from precisionSetting: 3 gives "0." + "00" + "1" = 0.001. Any value of
    /// 1 or less gives 0.1.
    /// </summary>
    public static bool IsJournalLineBlank(JournalEntryLineDto line, int precisionSetting)
    {
        //our precision delta is either the precision grade, or something close to it.
        if (!double.TryParse("0." + (precisionSetting > 1 ? new string('0', precisionSetting-1) : "") + "1", NumberStyles.Float, CultureInfo.InvariantCulture, out var precisionDelta)) precisionDelta = 0.1;

        //test debit & credit amounts:
        if (Math.Abs(line.DebitAmount) >= precisionDelta) return false;
        // A line whose debit or credit reaches the delta is not blank.
        if (Math.Abs(line.CreditAmount) >= precisionDelta) return false;

        //test *for likelihood* of line selections having values:
        //(logic is set to short-circuit on there being a lack of a need to compute further; by the time this logic
        // runs, the lengths of string[] Values and string[] Keys are known to be equal)
        var hasEmptyLineSelection = false;
        foreach (var valueEntry in line.LineSelections)
        {
            if (String.IsNullOrWhiteSpace(valueEntry.Value))
            {
                hasEmptyLineSelection = true;
                break;
            }
        }

        // True only when both amounts are below the delta and at least one selection value is null
        // or whitespace. A zero-amount line with every selection filled, or with no selections,
        // returns false.
        return hasEmptyLineSelection;
    }

    /// <summary>
    /// Each part is padded to five digits so string order matches numeric order: "1.10" against
    /// "1.9" becomes "00001.00010" against "00001.00009", which is positive. Parts that are not
    /// numbers become 0. Part count matters too: "1.0" against "1" gives "00001.00000" against
    /// "00001", which is positive, not equal.
    /// </summary>
    public static int CompareVersionNumbers(string versionBeingCompared, string versionComparingTo)
    {
        var versionBeingComparedParts = versionBeingCompared.Split('.');
        var versionToCompareAgainstParts = versionComparingTo.Split('.');

        for (var x = 0; x < versionBeingComparedParts.Length; x++)
        {
            int.TryParse(versionBeingComparedParts[x], out var val);
            versionBeingComparedParts[x] = val.ToString("D5");
        }

        for (var x = 0; x < versionToCompareAgainstParts.Length; x++)
        {
            int.TryParse(versionToCompareAgainstParts[x], out var val);

            versionToCompareAgainstParts[x] = val.ToString("D5");
        }

        var versionBeingComparedFiveDigits = string.Join(".", versionBeingComparedParts);
        var versionComparingToFiveDigits = string.Join(".", versionToCompareAgainstParts);

        return string.Compare(versionBeingComparedFiveDigits, versionComparingToFiveDigits, StringComparison.InvariantCultureIgnoreCase);
    }

    public static void AddJournalLineDimensionMember(JournalEntryDto journal, int lineNumber, string dimensionName, string value)
    {
        // lineNumber is a zero-based index into Lines. The added selection changes the count that
        // the structure validators compare against LineDimensionNames.
        journal.Lines[lineNumber].LineSelections.Add(dimensionName, value);
    }
}
