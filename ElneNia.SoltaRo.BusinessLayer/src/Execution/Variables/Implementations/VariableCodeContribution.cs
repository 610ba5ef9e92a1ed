/*
 * Resolves one workflow or project detail of a data-collection run into text, chosen by FieldName
 * from the fixed keys that GetOptions lists. ProcessForContribution branches on that key, reads
 * the input forms, workflow event, project or app URL from DataCollectionVariableInfo, and stores
 * the text in _value for GetValue to return. The status and workflow message keys fill in only
 * when exactly one form is involved. Distribution is not supported and throws.
 * ContributionOptionMode pairs each stored key with the label shown to users.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model;
using ElneNia.SoltaRo.Plugin.Common.Application.Variables;
using ElneNia.Utils.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Automation;
using ElneNia.Utils.Static;
using ElneNia.SoltaRo.Plugin.Common.Application.DataCollection.Types;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Variables.Implementations
{
        public class VariableCodeContribution : BaseVariableCode
        {
                /// <summary>
                /// Result of the last ProcessForContribution call; several paths return without
                /// assigning, and then it keeps its earlier text.
                /// </summary>
                private string _value = string.Empty;

                public override string SerializedName => nameof(VariableCodeContribution);

                public override string GetDisplayName()
                        => "Contribution";

                public override string GetComponentViewType()
                        => "VariableContributionEditorView";

                public string FieldName { get; set; }

                public override string GetDescription()
                {
                        if (string.IsNullOrEmpty(FieldName))
                                return "Select Field";

                        // Maps the stored key to its label, e.g. "CUR_STATUS" gives "Current
                        // Workflow Status"; a key absent from GetOptions is shown as it is.
                        var options = GetOptions();
                        var item = options.FirstOrDefault(x => x.Value == FieldName);
                        return item?.Display ?? FieldName;
                }

                public override bool GetIsConfigured()
                        => !string.IsNullOrEmpty(FieldName);

                public override string GetValue()
                {
                        return _value;
                }

                public override void ProcessForContribution(IDataCollectionVariableInfo variableInfo)
                {
                        // Any info object that is not the concrete DataCollectionVariableInfo
                        // clears the value, because the branches below need its members.
                        if (variableInfo is not DataCollectionVariableInfo info)
                        {
                                _value = string.Empty;
                                return;
                        }

                        // The keys are checked in turn; a FieldName that matches none of them
                        // assigns nothing, so _value keeps its previous text.
                        if (FieldName == "WORKFLOW_MESSAGE")
                        {
                                // reset/approve/reject all need to handle their own messages
                                // ignore if there are multiple forms, as that is for the mass-app screen where we don't support comments?
                                if (info.InputForms.Count != 1)
                                {
                                        _value = string.Empty;
                                        return;
                                }

                                // not valid, there is no workflow comment
                                if (info.WorkflowEvent == FormStatusChangeTypeEnum.Cancelled)
                                {
                                        _value = string.Empty;
                                        return;
                                }

                                // not valid, there is no workflow comment
                                if (info.WorkflowEvent == FormStatusChangeTypeEnum.Copied)
                                {
                                        _value = string.Empty;
                                        return;
                                }

                                // not valid, it is the submitter's data (what we are sending the email out too.)
                                if (info.WorkflowEvent == FormStatusChangeTypeEnum.ContributorRejected)
                                {
                                        // On a contributor rejection the email goes to the
                                        // submitter, so the value is blank.
                                        _value = string.Empty;
                                        return;
                                }

                                // For an approver approval or rejection the value is the comment
                                // on the approver frame of the single form. An event not handled
                                // above or here assigns nothing, so _value keeps its previous
                                // text.
                                if (info.WorkflowEvent == FormStatusChangeTypeEnum.ApproverRejected || info.WorkflowEvent == FormStatusChangeTypeEnum.ApproverApproved)
                                {
                                        _value = info.InputForms.Single().GetDataFrameItems().ApproverFrame.FrameComment;
                                        return;
                                }
                        }
                        else if (FieldName == "WORKFLOW_EVENT")
                        {
                                // The text comes from the enum's display-name helper, with no
                                // check on how many forms are involved.
                                _value = info.WorkflowEvent.GetDisplayName();
                        }
                        else if (FieldName == "PRE_STATUS")
                        {
                                // only fill in fields for single forms
                                // otherwise, we don't have data, and mass-forms shouldn't be using this information
                                if (info.InputForms.Count != 1)
                                {
                                        _value = string.Empty;
                                        return;
                                }

                                // Cancelled and Copied do not read the form; they return the fixed
                                // previous statuses "Approved" and "Submitted".
                                if (info.WorkflowEvent == FormStatusChangeTypeEnum.Cancelled)
                                {
                                        _value = "Approved";
                                        return;
                                }

                                if (info.WorkflowEvent == FormStatusChangeTypeEnum.Copied)
                                {
                                        _value = "Submitted";
                                        return;
                                }
                                // In every other case the single form reports its own previous
                                // status text.
                                _value = info.InputForms.Single().GetPreviousStatusString();
                        }
                        else if (FieldName == "CUR_STATUS")
                        {
                                // only fill in fields for single forms
                                // otherwise, we don't have data, and mass-forms shouldn't be using this information
                                if (info.InputForms.Count != 1)
                                {
                                        _value = string.Empty;
                                        return;
                                }

                                _value = info.InputForms.Single().GetStatusString();
                        }
                        else if (FieldName == "PROJECT_NAME")
                        {
                                // Comes from the project alone, so any number of forms works.
                                _value = info.CollectionProject.Name;
                        }
                        else if (FieldName == "FORM_NAME")
                        {
                                // Also works for any number of forms: each form name, without its
                                // extension, goes into one delimited list.
                                _value = info.InputForms.Select(x => x.FormNameWithoutExtension).ToDelimitedList();
                        }
                        else if (FieldName == "FORM_LINK")
                        {
                                _value = info.AppUrl;
                        }
                        else if (FieldName == "SUB_END_DATE")
                        {
                                // "d" is the short date pattern of the current culture. With no
                                // deadline set, the ?. yields null, so _value becomes null rather
                                // than "".
                                _value = info.CollectionProject.Options.SubmissionDeadline?.ToString("d");
                        }
                        else if (FieldName == "APP_END_DATE")
                        {
                                // Same format and null behaviour as the submission deadline,
                                // applied to the approval deadline.
                                _value = info.CollectionProject.Options.ApprovalDeadline?.ToString("d");
                        }
                }

                public override void ProcessForDistribution(RuntimeJobV5 runtimeJob, RuntimeReportV5 runtimeReport, RuntimeWorksheetV5 runtimeWorksheet, StreamFactory streamFactory)
                {
                        // This variable is contribution-only; GetVariables offers it only for data
                        // collection.
                        throw new NotSupportedException();
                }

                /// <summary>
                /// Builds a fresh list on each call. Value is the key saved in FieldName and
                /// compared in ProcessForContribution; Display is the label that GetDescription
                /// returns.
                /// </summary>
                public static List<ContributionOptionMode> GetOptions() => new()
                {
                        new ContributionOptionMode("WORKFLOW_MESSAGE", "Workflow Message"),
                        new ContributionOptionMode("WORKFLOW_EVENT", "Workflow Event"),
                        new ContributionOptionMode("PRE_STATUS", "Previous Workflow Status"),
                        new ContributionOptionMode("CUR_STATUS", "Current Workflow Status"),
                        new ContributionOptionMode("PROJECT_NAME", "Project Name"),
                        new ContributionOptionMode("FORM_NAME", "Form Name"),
                        new ContributionOptionMode("FORM_LINK", "Login URL"),
                        new ContributionOptionMode("SUB_END_DATE", "Submission Deadline"),
                        new ContributionOptionMode("APP_END_DATE", "Approval Deadline"),
                };
        }

        /// <summary>
        /// Plain key/label pair with public setters, used only to describe the choices for
        /// FieldName.
        /// </summary>
        public class ContributionOptionMode
        {
                public ContributionOptionMode(string value, string display)
                {
                        Value = value;
                        Display = display;
                }

                public string Value { get; set; }
                public string Display { get; set; }
        }
}
