/*
 * Holds the settings for an MDX set query and builds the OData $expand suffix for its tuples and
 * hierarchies. The template is chosen by ServerVersion.
 */
using ElneNia.TM1.REST.AdminHost.Models;
using System;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class RESTSetQueryRequestSettings
    {
        /// <summary>
        /// Example: SetExpression "[d].[h].Members" with AttributesListExpression "[d].[h].[Color]"
        /// gives "{[d].[h].Members} DIMENSION PROPERTIES [d].[h].[Color]". With a null or empty
        /// attribute list the result is the braced set followed by one space.
        /// </summary>
        internal string MdxSetQuery { get { return $"{{{this.SetExpression}}} {(string.IsNullOrWhiteSpace(this.AttributesListExpression) ? "" : "DIMENSION PROPERTIES ")}{this.AttributesListExpression}"; } }

        internal string SetExpression { get; set; } = null;

        internal string AttributesListExpression { get; set; } = null;

        internal string Endpoint { get; set; } = null;

        internal Version ServerVersion { get; set; } = null;

        /// <summary>
        /// ServerVersion must be set before this is called. From 11.2.00000.27 up, the template
        /// adds Weight, DisplayInfo and DisplayInfoAbove to members and drops Name and UniqueName
        /// from the Element expansion.
        /// </summary>
        internal string GetCompleteRESTEndpointQuery()
        {
            if (ServerVersion.CompareTo(RESTConstants.ProductVersion_PA_2_0_4) >= 0)
            {
                return Endpoint + CompleteQuery_PA_2_0_4;
            }

            return Endpoint + CompleteQuery_Default;
        }

        #region Constants

        #region Complete Query Strings

        private const string CompleteQuery_PA_2_0_4 = "?$expand=Tuples($select=Ordinal;$expand=Members($select=Ordinal,Name,UniqueName,Type,Weight,DisplayInfo,DisplayInfoAbove;$expand=Element($select=Type,Level,Index,Attributes))),Hierarchies($select=UniqueName)";
        private const string CompleteQuery_Default =      "?$expand=Tuples($select=Ordinal;$expand=Members($select=Ordinal,Name,UniqueName,Type;$expand=Element($select=Name,UniqueName,Type,Level,Index,Attributes))),Hierarchies($select=UniqueName)";

        #endregion       

        #endregion
    }
}
