/*
 * Builds the OData query suffix that is appended to a cellset endpoint, picking one of several
 * fixed $expand templates by comparing ServerVersion with the thresholds in RESTConstants. Callers
 * set Endpoint, ServerVersion and optionally Options, then call one of the two Get…Query methods.
 * Each method fills the template's {0} slot with the cell property list that
 * GetCellPropertiesString builds from Options.
 */
using ElneNia.TM1.REST.AdminHost.Models;
using ElneNia.TM1.REST.Server.RESTTasks.GetTasks;
using System;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class RESTCellsetRequestSettings
    {
        internal string MdxQuery { get; set; } = null;

        internal string Endpoint { get; set; } = null;

        internal CellRequestOptions Options { get; set; } = null;

        internal Version ServerVersion { get; set; } = null;

        /// <summary>
        /// ServerVersion must be set first, because a null value throws NullReferenceException at
        /// the first comparison. Example: a server at 11.1.00004.2 is below 11.2.00000.27 but not
        /// below 10.2.20700.43, so it gets the FP7 template, which expands each cell's Members.
        /// From 11.2.00000.27 up, axis members also return DisplayInfo and DisplayInfoAbove.
        /// </summary>
        internal string GetCompleteRESTEndpointQuery()
        {
            string returnString;

            // Get the appropriate version query for the TM1 server specified
            if (ServerVersion.CompareTo(RESTConstants.ProductVersion_PA_2_0_4) >= 0)
            {
                returnString = Endpoint + string.Format(CompleteQuery_PA_2_0_4, GetCellPropertiesString());
            }
            else if (ServerVersion.CompareTo(RESTConstants.ProductVersion_TM1_10_2_2_FP7) >= 0)
            {
                returnString = Endpoint + string.Format(CompleteQuery_TM1_10_2_2_FP7, GetCellPropertiesString());
            }
            else
            {
                returnString = Endpoint + string.Format(CompleteQuery_Default, GetCellPropertiesString());
            }

            return returnString;
        }

        /// <summary>
        /// Servers at or above 10.2.20700.43 get the cells-only template, which drops Axes and
        /// Hierarchies and expands each cell's Members. Older servers get the full default template
        /// with its axes.
        /// </summary>
        internal string GetCellsOnlyRESTEndpointQuery()
        {
            string returnString;

            // Get the appropriate version query for the TM1 server specified
            if (ServerVersion.CompareTo(RESTConstants.ProductVersion_TM1_10_2_2_FP7) >= 0)
            {
                returnString = Endpoint + string.Format(CellsOnlyQuery_TM1_10_2_2_FP7, GetCellPropertiesString());
            }
            else
            {
                returnString = Endpoint + string.Format(CompleteQuery_Default, GetCellPropertiesString());
            }

            return returnString;
        }

        /// <summary>
        /// A missing Options object counts as all flags false, which gives "Ordinal,Status,Value".
        /// Example: with UpdateableStatus and RuleDerivedStatus true the result is
        /// "Ordinal,Status,Value,Updateable,RuleDerived". The optional properties always follow
        /// this fixed order.
        /// </summary>
        private string GetCellPropertiesString()
        {
            bool includeUpdateableCells = this.Options?.UpdateableStatus ?? false;
            bool includeConsolidatedInfo = this.Options?.ConsolidatedStatus ?? false;
            bool includeRuleDerivedInfo = this.Options?.RuleDerivedStatus ?? false;

            return "Ordinal,Status,Value" +
                    (includeUpdateableCells ? ",Updateable" : "") +
                    (includeConsolidatedInfo ? ",Consolidated" : "") +
                    (includeRuleDerivedInfo ? ",RuleDerived" : "");
        }

        #region Constants

        #region Complete Query Strings

        /// <summary>
        /// These templates are composite format strings: {0} receives the cell $select list, and
        /// everything else in them is parentheses. Any literal brace added here must be written as
        /// {{ or }}, or string.Format throws FormatException.
        /// </summary>
        private const string CompleteQuery_PA_2_0_4 = "?$expand=Cells($select={0};$expand=Members($select=Ordinal,Name,UniqueName,Type;$expand=Element($select=Name,UniqueName,Type,Level,Index))),Axes($select=Ordinal,Cardinality;$expand=Tuples($select=Ordinal;$expand=Members($select=Ordinal,Name,UniqueName,Type,DisplayInfo,DisplayInfoAbove;$expand=Element($select=Name,UniqueName,Type,Level,Index,Attributes))),Hierarchies($select=UniqueName))";
        private const string CompleteQuery_TM1_10_2_2_FP7 = "?$expand=Cells($select={0};$expand=Members($select=Ordinal,Name,UniqueName,Type;$expand=Element($select=Name,UniqueName,Type,Level,Index))),Axes($select=Ordinal,Cardinality;$expand=Tuples($select=Ordinal;$expand=Members($select=Ordinal,Name,UniqueName,Type;$expand=Element($select=Name,UniqueName,Type,Level,Index,Attributes))),Hierarchies($select=UniqueName))";
        private const string CompleteQuery_Default = "?$expand=Cells($select={0}),Axes($select=Ordinal,Cardinality;$expand=Tuples($select=Ordinal;$expand=Members($select=Ordinal,Name,UniqueName,Type;$expand=Element($select=Name,UniqueName,Type,Level,Index,Attributes))),Hierarchies($select=UniqueName))";

        #endregion

        #region Cells Only Query Strings

        private const string CellsOnlyQuery_TM1_10_2_2_FP7 = "?$expand=Cells($select={0};$expand=Members($select=Ordinal,Name,UniqueName,Type;$expand=Element($select=Name,UniqueName,Type,Level,Index)))";
        private const string CellsOnlyQuery_Default = "?$expand=Cells($select={0}),Axes($select=Ordinal,Cardinality;$expand=Tuples($select=Ordinal;$expand=Members($select=Ordinal,Name,UniqueName,Type;$expand=Element($select=Name,UniqueName,Type,Level,Index,Attributes))),Hierarchies($select=UniqueName))";

        #endregion

        #endregion
    }
}
