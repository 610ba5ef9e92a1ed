using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser
{
    /// <summary>
    /// Holds the retrieval options as plain ints and strings, filled from a map of option keys,
    /// with property defaults used when the map is not supplied.
    /// </summary>
    public class OracleSmartViewPOVOptions
    {
        /// <summary>
        /// Any value that is not a valid int, including null or empty, becomes 0, so a malformed
        /// option reads as switched off.
        /// </summary>
        public int SafeCastInt(string value)
        {
            if (int.TryParse(value, out int result))
            {
                return result;
            }

            return 0;   //Failsafe
        }

        //Essbase and some outline options
        //See https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/erpad/about-essbase-retrieval-options.html

        public OracleSmartViewPOVOptions(Dictionary<string, string> optionsMap)
        {
            // Missing keys fall back to "0", so every suppression flag is off unless the map sets
            // it.
            RowSuppressionZero = SafeCastInt(optionsMap.GetValueOrDefault("supRowsZeros", "0"));
            RowSuppressionInvalid = SafeCastInt(optionsMap.GetValueOrDefault("supRowsInvalid", "0"));
            RowSuppressionMissing = SafeCastInt(optionsMap.GetValueOrDefault("supRowsNoDataMissing", "0"));
            // Row and column underscore suppression read the same key, so they always hold the
            // same value.
            RowSuppressionUnderscore = SafeCastInt(optionsMap.GetValueOrDefault("supUnderScores", "0"));
            RowSuppressionNoAccess = SafeCastInt(optionsMap.GetValueOrDefault("supRowsNoAccess", "0"));

            NavigateWithData = SafeCastInt(optionsMap.GetValueOrDefault("modeDataLessNav", "0"));
            IncludeSelection = SafeCastInt(optionsMap.GetValueOrDefault("mbrRetIncludeSelection", "0"));
            RepeatMemberLabels = SafeCastInt(optionsMap.GetValueOrDefault("supRepeatedMembers", "0"));
            WithinSelectedGroup = SafeCastInt(optionsMap.GetValueOrDefault("mbrRetWithinSelectedGroup", "0"));
            RemoveUnSelectedGroup = SafeCastInt(optionsMap.GetValueOrDefault("mbrRetRemoveUnselectedGroups", "0"));


            ColSuppressionZero = SafeCastInt(optionsMap.GetValueOrDefault("supColsZeros", "0"));
            ColSuppressionInvalid = SafeCastInt(optionsMap.GetValueOrDefault("supColsInvalid", "0"));
            // Column missing suppression and block missing suppression both read supBlocksMissing,
            // so they always match.
            ColSuppressionMissing = SafeCastInt(optionsMap.GetValueOrDefault("supBlocksMissing", "0"));
            ColSuppressionUnderscore = SafeCastInt(optionsMap.GetValueOrDefault("supUnderScores", "0"));
            ColSuppressionNoAccess = SafeCastInt(optionsMap.GetValueOrDefault("supColsNoAccess", "0"));

            BlockSuppressionMissing = SafeCastInt(optionsMap.GetValueOrDefault("supBlocksMissing", "0"));

            UseExpenseType = SafeCastInt(optionsMap.GetValueOrDefault("bUseExpenseType", "0"));
            EnableMeaningless = SafeCastInt(optionsMap.GetValueOrDefault("bEnableMeaningless", "0"));
            RepeatMemberLabelsInForms = SafeCastInt(optionsMap.GetValueOrDefault("bRepeatMembersInForm", "0"));
            EnableClientSideIndentation = SafeCastInt(optionsMap.GetValueOrDefault("bEnableClientSideIndent", "0"));

            // The fallback here is "#Missing", which replaces the property default of
            // "#NumericZero" whenever the constructor runs.
            MissingLabelText = optionsMap.GetValueOrDefault("strRepMissinglabel", "#Missing");
            NoAccessText = optionsMap.GetValueOrDefault("strRepNoAccesslabel", "#No Access");
            EssIndent = SafeCastInt(optionsMap.GetValueOrDefault("indentLevel", "1"));
            FormatSetting = SafeCastInt(optionsMap.GetValueOrDefault("iApplyFormattingChoice", "0"));


            // These assignments run after the map is read, so NavigateWithData and
            // RepeatMemberLabels are always 1 and any value in the map is discarded.
            NavigateWithData = 1;
            RepeatMemberLabels = 1;


            // EssIndent is forced to 2 whatever indentLevel held, so the parsed value never
            // survives construction.
            EssIndent = 2;
        }

        //Suppressions

        /// <summary>
        /// Zeros
        /// </summary>
        public int RowSuppressionZero { get; set; }

        /// <summary>
        /// Invalid
        /// </summary>
        public int RowSuppressionInvalid { get; set; }

        /// <summary>
        /// No Data/Missing
        /// </summary>
        public int RowSuppressionMissing { get; set; }

        /// <summary>
        /// Underscores
        /// </summary>
        public int RowSuppressionUnderscore { get; set; }

        /// <summary>
        /// No Access
        /// </summary>
        public int RowSuppressionNoAccess { get; set; }

        //Components/Options

        /// <summary>
        /// Cell Text Label
        /// </summary>
        public int CellTextVal { get; set; } = 1;

        /// <summary>
        /// Zoom In > Ancestor
        /// </summary>
        public string ZoomInAncestor { get; set; } = "top";

        /// <summary>
        /// Zoom In > Zoom In
        /// </summary>
        public string ZoomInMode { get; set; } = "children";

        /// <summary>
        /// Zoom In > Navigate With Data
        /// </summary>
        public int NavigateWithData { get; set; } = 1;

        /// <summary>
        /// Members Retrieval > Include Selection
        /// </summary>
        public int IncludeSelection { get; set; } = 1;

        /// <summary>
        /// Suppress Repeated Members
        /// </summary>
        public int RepeatMemberLabels { get; set; } = 1;

        /// <summary>
        /// Member Name and > Include Description In Label
        /// </summary>
        public int IncludeDescriptionInLabel { get; set; } = 2;

        /// <summary>
        /// Missing Data Label > Text
        /// </summary>
        public string MissingLabelText { get; set; } = "#NumericZero";

        /// <summary>
        /// No Access Label > Text
        /// </summary>
        public string NoAccessText { get; set; } = "#No Access";

        /// <summary>
        /// Aliases > Name
        /// </summary>
        public string AliasTableName { get; set; } = "Default";

        /// <summary>
        /// Indentation (Max 10)
        /// </summary>
        public int EssIndent { get; set; } = 2;

        //Formatting setting 
        //<option displayName="-1" value="-1"/>
        //<option displayName="Dynamic" value="0"/>
        //<option displayName="Base" value="1"/>
        //<option displayName="Essbase" value="2"/>
        //<option displayName="Hide" value="3"/>
        public int FormatSetting { get; set; } = 2;

        //Options > Essbase

        //bUseExpenseType - Expense Reporting > "Translate Using Expense Type"
        //bEnableMeaningless - Members Retrieval > "Include Excluded Options"
        //bEnableClientSideIndent - Indentation > "Perform In Client"
        //strRepMissinglabel - Missing Data Label > Text
        //strRepNoAccesslabel - No Access Label > Text
        //indentLevel - Indentation (Max 10)
        //iApplyFormattingChoice - Formatting > "Essbase (Retrieval Only)"

        //Suppressions

        /// <summary>
        /// Within Selected Group
        /// </summary>
        public int WithinSelectedGroup { get; set; }
        //Components/Options
        /// <summary>
        /// Remove Unselected Groups
        /// </summary>
        public int RemoveUnSelectedGroup { get; set; }

        /// <summary>
        /// Suppress Missing Blocks
        /// </summary>
        public int BlockSuppressionMissing { get; set; }

        /// <summary>
        /// Expense Reporting > Translate Using Expense Type
        /// </summary>
        public int UseExpenseType { get; set; }

        /// <summary>
        /// Members Retrieval > Include Excluded Options
        /// </summary>
        public int EnableMeaningless { get; set; }

        /// <summary>
        /// Repeat member labels in forms
        /// </summary>
        public int RepeatMemberLabelsInForms { get; set; }

        /// <summary>
        /// "Indentation" > "Perform In Client"
        /// </summary>
        public int EnableClientSideIndentation { get; set; }


        //Suppressions (Columns)
        public int ColSuppressionZero { get; set; }
        public int ColSuppressionInvalid { get; set; }
        public int ColSuppressionMissing { get; set; }
        public int ColSuppressionUnderscore { get; set; }
        public int ColSuppressionNoAccess { get; set; }

        //Slice Limitations
        public int SliceLimitationsRows { get; set; } = 1048576;
        /// <summary>
        /// 1048576 rows by 16384 columns matches the size of a modern Excel worksheet.
        /// </summary>
        public int SliceLimitationsCols { get; set; } = 16384;
    }
}
