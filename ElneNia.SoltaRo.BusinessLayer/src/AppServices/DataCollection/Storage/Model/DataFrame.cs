using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using System;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model
{
    /// <summary>
    /// Represents a frame of data - entered by a contributor or approver, for a given job (project), in the specified form. The Frame includes all the tuple values and tuple comments (per "cell")
    /// </summary>
    public class DataFrame
    {
        /// <summary>
        /// Not serialised, so it is lost on save and reload, and it stays at 0 after a load until
        /// the caller sets it.
        /// </summary>
        [JsonIgnore]
        public int OriginalIndex { get; set; } = default!;

        [JsonProperty]
        public string InputFileId { get; set; }

        [JsonProperty]
        public OwnerTypeEnum OwnerType { get; set; }


        /**
         * only relevant for Approver frames, ignored for others
         */
        [JsonProperty]
        public string OwnerContactId { get; set; }

        [JsonProperty]
        public DateTime LastUpdated { get; set; }

        [JsonProperty]
        public string FrameComment { get; set; }

        [JsonProperty]
        public InputFormStatusEnum Status { get; set; }


        [JsonProperty]
        public List<TupleValue> CellValues { get; set; } = new List<TupleValue>();
        [JsonProperty]
        public List<TupleComment> CellComments { get; set; } = new List<TupleComment>();

        public DataFrame()
        {
        }

        /// <summary>
        /// Keeps the caller's list without copying it, so later changes to that list show up in the
        /// frame.
        /// </summary>
        public DataFrame(List<TupleValue> dataPoints)
        {
            CellValues = dataPoints;
        }

        /// <summary>
        /// Deep copy through the serialisation helper, so CellValues and CellComments are not
        /// shared with the source.
        /// </summary>
        public DataFrame Clone()
        {
            return KnownTypesBinder.CloneObject(this);
        }
    }

    /// <summary>
    /// Groups a form's system, contributor and approver frames with their history; every member is
    /// null until assigned.
    /// </summary>
    public class DataFrameItems
    {
        public DataFrame SystemFrame { get; set; } = null!;
        public DataFrame ContributorFrame { get; set; } = null!;
        public DataFrame ApproverFrame { get; set; } = null!;
        public List<DataFrame> HistoryFrames { get; set; } = null!;
    }
}
