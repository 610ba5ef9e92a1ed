/*
 * Carries a data collection's approval flags, status messages and optional dates to and from the
 * persisted save model: the constructor copies one in, and ToSaveModel copies the same eight
 * values back out, so a round trip keeps them equal.
 */
using System;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.DataCollection;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Model
{
	public class DataCollectionOptionsModel
	{
        public bool RequireApprovals { get; set; }
        public bool UseAddressBookForApprovers { get; set; }
        public bool AllowApproversToEditForms { get; set; }
        public string PausedMessage { get; set; }
        public string StoppedMessage { get; set; }
        /// <summary>
        /// Null dates pass through unchanged both ways; no defaults or date ordering are applied
        /// here.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? SubmissionDeadline { get; set; }
        public DateTime? ApprovalDeadline { get; set; }

        /// <summary>
        /// Leaves flags false and strings and dates null, for callers that set properties
        /// themselves.
        /// </summary>
        public DataCollectionOptionsModel() { }

        /// <summary>
        /// saveModel must not be null, since every property is read from it directly.
        /// </summary>
        public DataCollectionOptionsModel(SaveDataCollectionOptionsModel saveModel)
        {
            RequireApprovals = saveModel.RequireApprovals;
            UseAddressBookForApprovers = saveModel.UseAddressBookForApprovers;
            AllowApproversToEditForms = saveModel.AllowApproversToEditForms;
            PausedMessage = saveModel.PausedMessage;
            StoppedMessage = saveModel.StoppedMessage;
            StartDate = saveModel.StartDate;
            SubmissionDeadline = saveModel.SubmissionDeadline;
            ApprovalDeadline = saveModel.ApprovalDeadline;
        }

        /// <summary>
        /// Returns a new object on each call, so changes to it don't alter this instance.
        /// </summary>
        public SaveDataCollectionOptionsModel ToSaveModel()
        {
            return new SaveDataCollectionOptionsModel()
            {
                RequireApprovals = RequireApprovals,
                UseAddressBookForApprovers = UseAddressBookForApprovers,
                AllowApproversToEditForms = AllowApproversToEditForms,
                PausedMessage = PausedMessage,
                StoppedMessage = StoppedMessage,
                StartDate = StartDate,
                SubmissionDeadline = SubmissionDeadline,
                ApprovalDeadline = ApprovalDeadline
            };
        }
	}
}
