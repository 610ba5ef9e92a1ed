/*
 * Maps ribbon control ids to their tooltip texts and owns the single cache instance that the rest
 * of the add-in reaches through SoltaRoCache. Both tip methods read the same static table: element
 * 0 of each array is the short tip and element 1 is the longer super tip.
 */
using System.Collections.Generic;

namespace ElneNia.SoltaRo.AddIn.Data
{
    /// <summary>
    /// Holds the add-in's cache and the tooltip texts of its ribbon controls.
    /// </summary>
    public class Controller
    {
        /// <summary>
        /// Each value is a two-element array, with the short tip first and the super tip second.
        /// The keys must match the ribbon's control ids exactly, because the dictionary uses the
        /// default case-sensitive comparer. A control missing from the table shows an empty tip
        /// rather than causing an error.
        /// </summary>
        private static readonly Dictionary<string, string[]> RibbonTips = new Dictionary<string, string[]>
        {
            { "SoltaRo.Connect.Btn.Connect", new[] { "Connect", "Log on to the SoltaRo server." } },
            { "SoltaRo.Connect.Btn.Disconnect", new[] { "Disconnect", "Log off from the SoltaRo server." } },
            { "SoltaRo.Connect.Btn.Refresh", new[] { "Refresh", "Read the journal definitions of the active sheet and the statuses of their entries again." } },
            { "SoltaRo.Connect.Btn.Settings", new[] { "Settings", "Change the address and port of the SoltaRo server." } },
            { "SoltaRo.Journals.Menu.JournalMgmt", new[] { "Journal Management", "Create or edit the journal entry definitions of the active sheet." } },
            { "SoltaRo.Journals.Btn.AddEntry", new[] { "New Entry", "Create a journal entry definition on the active sheet." } },
            { "SoltaRo.Journals.Btn.EditEntry", new[] { "Edit Entry", "Edit a journal entry definition of the active sheet." } },
            { "SoltaRo.Journals.DropDown.SelectEntry", new[] { "Selected Entry", "The journal entry that the Save, Approve, Post, Delete and Go to buttons act on." } },
            { "SoltaRo.Journals.Btn.SaveEntry", new[] { "Save Selected", "Save the selected journal entry in SoltaRo." } },
            { "SoltaRo.Journals.Btn.ApproveEntry", new[] { "Approve Selected", "Approve the selected journal entry in SoltaRo." } },
            { "SoltaRo.Journals.Btn.PostEntry", new[] { "Post Selected", "Post the selected journal entry in SoltaRo." } },
            { "SoltaRo.Journals.Btn.DeleteEntry", new[] { "Delete Selected", "Delete the selected journal entry in SoltaRo." } },
            { "SoltaRo.Journals.Btn.GoToSelected", new[] { "Go to Selected", "Select the entry number cell of the selected journal entry." } },
            { "SoltaRo.Journals.Btn.BatchUpdates", new[] { "Batch Updates", "Save, approve, post or delete several journal entries of the active sheet at once." } },
            { "SoltaRo.About.Menu.AboutSoltaRo", new[] { "SoltaRo", "Help and information about the add-in." } },
            { "SoltaRo.About.Btn.Help", new[] { "Help", "Open the SoltaRo user guide." } },
            { "SoltaRo.About.Btn.About", new[] { "About", "Show the version of the add-in." } },
        };

        public Controller()
        {
            // The cache is created once per Controller and the property has no setter, so every
            // caller that reads SoltaRoCache gets the same instance for the controller's lifetime.
            SoltaRoCache = new Cache.Cache();
        }

        public Cache.Cache SoltaRoCache { get; }

        /// <summary>
        /// The short tip of a ribbon control; an unknown control gets an empty one.
        /// </summary>
        public string GetRibbonTooltip(string controlId) => RibbonTips.TryGetValue(controlId ?? "", out var tips) ? tips[0] : string.Empty;

        /// <summary>
        /// Does the same lookup as GetRibbonTooltip but takes the second element. A null id becomes
        /// an empty string before the lookup, because TryGetValue throws on a null key. For
        /// example, "SoltaRo.About.Btn.About" gives "Show the version of the add-in."
        /// </summary>
        public string GetRibbonSuperTip(string controlId) => RibbonTips.TryGetValue(controlId ?? "", out var tips) ? tips[1] : string.Empty;
    }
}
