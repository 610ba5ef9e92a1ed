/*
 * Models one input form as a chain of data frames: a stored history in DataFrames plus one working
 * CurrentFrame whose OwnerType says whose turn it is. A contributor edits and submits the working
 * frame, which is appended to history and replaced by an approver frame. The approver then
 * rejects, handing a copy of the last submission back to the contributor, or approves, leaving a
 * frame owned by no one. System refreshes append their own frames without touching the working
 * frame, the recall methods move the newest history frame back into CurrentFrame, and status
 * properties read the newest non-system history frame through a cache that each change to
 * DataFrames clears. TupleValue and TupleComment hold per-cell values and comments keyed by form,
 * cell name and tuple.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Framework.Data;
using ElneNia.Utils.Static;
using Utility = ElneNia.Utils.Static.Utility;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model;

public class InputForm
{
    /// <summary>
    /// Cache for GetLastNonSystemFrame. Every method that changes DataFrames sets it to null first,
    /// because otherwise IsSubmitted, IsApproved, LastUpdated and the status strings would keep
    /// reading an older frame. As a private field without JsonProperty, Newtonsoft.Json does not
    /// write it, so it starts empty after loading.
    /// </summary>
    private DataFrame _lastNonSystemFrame;

    public InputForm()
    {
    }

    /// <summary>
    /// A new form starts with an empty contributor frame owned by contactId and no history. It has
    /// no system frame until RecordSystemRefresh is called, so GetDataFrameItems and ResetForm fail
    /// before that.
    /// </summary>
    public InputForm(string formName, string contactId)
    {
        Id = Utility.CreateId();
        FormName = formName;
        ContactId = contactId;

        CurrentFrame = CreateNewContributorFrame();
    }

    [JsonProperty]
    public string Id { get; set; }

    [JsonProperty]
    public string ContactId { get; set; }

    [JsonProperty]
    public string FormName { get; set; }

    [JsonIgnore]
    public string FormNameWithoutExtension => Path.GetFileNameWithoutExtension(FormName);

    [JsonProperty]
    public Dictionary<string, List<string>> FormFields { get; set; }

    [JsonProperty]
    public List<string> ApproverIds { get; set; } = new();

    /// <summary>
    /// The private setter with JsonProperty lets Newtonsoft.Json restore the list, while outside
    /// code cannot replace it.
    /// </summary>
    [JsonProperty]
    public List<DataFrame> DataFrames { get; private set; } = new();

    [JsonProperty]
    public DataFrame CurrentFrame { get; private set; }

    /// <summary>
    /// After Approve the working frame is owned by None, so both of these are false.
    /// </summary>
    public bool BelongsToContributor => CurrentFrame.OwnerType == OwnerTypeEnum.Contributor;
    public bool BelongsToApprover => CurrentFrame.OwnerType == OwnerTypeEnum.Approver;
    /// <summary>
    /// These three read the newest non-system history frame, not CurrentFrame, so a frame still
    /// being edited never counts as submitted, rejected or approved.
    /// </summary>
    public bool IsSubmitted => GetLastNonSystemFrame()?.OwnerType == OwnerTypeEnum.Contributor && GetLastNonSystemFrame()?.Status == InputFormStatusEnum.Submitted;
    public bool IsRejected => GetLastNonSystemFrame()?.OwnerType == OwnerTypeEnum.Approver && GetLastNonSystemFrame()?.Status == InputFormStatusEnum.Rejected;
    public bool IsApproved => GetLastNonSystemFrame()?.OwnerType == OwnerTypeEnum.Approver && GetLastNonSystemFrame()?.Status == InputFormStatusEnum.Approved;
    /// <summary>
    /// IsNullOrEmpty from Microsoft.IdentityModel.Tokens also treats null CellValues as not
    /// started, while IsStarted needs a non-null list.
    /// </summary>
    public bool IsStarted => BelongsToContributor && CurrentFrame.CellValues.Any();
    public bool IsNotStarted => BelongsToContributor && CurrentFrame.CellValues.IsNullOrEmpty();
    public DateTime? LastUpdated => GetLastNonSystemFrame()?.LastUpdated;

    /// <summary>
    /// Builds the frames shown for the form's history from the results of Clone. With
    /// includeWorkInProgress, the working frame is appended unless the form is approved. frameLimit
    /// keeps positions 0 through frameLimit, so a limit of 2 keeps the first three frames.
    /// OriginalIndex is then set to each frame's position in that trimmed list.
    /// </summary>
    public DataFrameItems GetDataFrameItems(int? frameLimit = null, bool showSystemRefreshFrames = false, bool groupSystemRefreshFrames = false, bool includeWorkInProgress = false)
    {
        var allDataFrames = DataFrames.Select(x => x.Clone()).ToList();
        if (includeWorkInProgress && !IsApproved)
        {
            allDataFrames.Add(CurrentFrame.Clone());
        }
        allDataFrames = allDataFrames.Select((frame, index) => new
        {
            Frame = frame,
            Index = index
        }).Where(x => !frameLimit.HasValue || x.Index <= frameLimit.Value).Select(x => x.Frame).ToList();

        allDataFrames.Select((frame, index) => new
        {
            Frame = frame,
            Index = index
        }).ToList().ForEach(x => { x.Frame.OriginalIndex = x.Index; });

        var result = new DataFrameItems
        {
            SystemFrame = allDataFrames.LastOrDefault(x => x.OwnerType == OwnerTypeEnum.System),
            ContributorFrame = allDataFrames.LastOrDefault(x => x.OwnerType == OwnerTypeEnum.Contributor),
            HistoryFrames = showSystemRefreshFrames ? allDataFrames.ToList() : allDataFrames.Where(x => x.OwnerType != OwnerTypeEnum.System).ToList()
        };

        // Each run of consecutive system frames collapses to its last member. For example, the
        // history S0, S1, C2, S3, S4, A5 becomes S1, C2, S4, A5.
        if (showSystemRefreshFrames && groupSystemRefreshFrames)
        {
            var newList = new List<DataFrame>();

            // Gather items so we only show the latest system refresh
            for (var i = 0; i < result.HistoryFrames.Count; i++)
            {
                if (result.HistoryFrames[i].OwnerType == OwnerTypeEnum.System)
                {
                    while (i + 1 < result.HistoryFrames.Count && result.HistoryFrames[i + 1].OwnerType == OwnerTypeEnum.System)
                    {
                        i++;
                    }
                }

                newList.Add(result.HistoryFrames[i]);
            }

            result.HistoryFrames = newList;
        }

        // ApproverFrame is the first approver frame at or after the latest contributor frame, that
        // is, the response to that submission, or null if none follows.
        if (result.ContributorFrame != null)
        {
            var contributorIndex = allDataFrames.IndexOf(result.ContributorFrame);
            result.ApproverFrame = allDataFrames.Skip(contributorIndex).FirstOrDefault(x => x.OwnerType == OwnerTypeEnum.Approver);
        }

        // This check runs after all the work, so a form without any system frame throws here
        // whatever the flags are.
        if (result.SystemFrame == null)
        {
            throw new Exception("Missing system frame");
        }

        return result;
    }

    /// <summary>
    /// Replaces the working frame's values and comments wholesale rather than merging them. Nothing
    /// enters history until ContributorSubmitChanges.
    /// </summary>
    public void SaveContributorModifications(List<TupleValue> cellValues, List<TupleComment> cellComments, string contactId)
    {
        if (CurrentFrame.OwnerType != OwnerTypeEnum.Contributor)
        {
            throw new Exception("Only a contributor can modify this form");
        }

        CurrentFrame.OwnerContactId = contactId;
        CurrentFrame.CellValues = cellValues;
        CurrentFrame.CellComments = cellComments;
        CurrentFrame.LastUpdated = DateTime.Now;
    }

    /// <summary>
    /// An approver may only change comments; cell values stay as they were submitted.
    /// </summary>
    public void SaveApproverModifications(List<TupleComment> cellComments, string contactId)
    {
        if (CurrentFrame.OwnerType != OwnerTypeEnum.Approver)
        {
            throw new Exception("Only an Approver can modify this form");
        }

        CurrentFrame.OwnerContactId = contactId;
        CurrentFrame.CellComments = cellComments;
        CurrentFrame.LastUpdated = DateTime.Now;
    }

    /// <summary>
    /// History shrinks to just the latest system frame, and a fresh empty contributor frame
    /// replaces any work in progress, so earlier submissions, rejections and approvals are dropped.
    /// Last throws InvalidOperationException when no system frame exists.
    /// </summary>
    public void ResetForm()
    {
        _lastNonSystemFrame = null;
        DataFrames = new List<DataFrame> { GetLastSystemFrame() };
        CurrentFrame = CreateNewContributorFrame();
    }

    /// <summary>
    /// Appends a system frame holding the refreshed cell values and the source file id.
    /// CurrentFrame is left as it is, so a contributor's edits in progress survive.
    /// </summary>
    public void RecordSystemRefresh(string fileId, List<TupleValue> cellValues)
    {
        _lastNonSystemFrame = null; //  Basically flush the cache
        DataFrames.Add(CreateNewSystemRefreshFrame(fileId, cellValues));
        ValidateState();
    }

    /// <summary>
    /// The same frame object moves into history marked Submitted. A fresh approver frame, with no
    /// owner contact or comments set here, becomes current.
    /// </summary>
    public void ContributorSubmitChanges(string commentary, string contactId)
    {
        if (CurrentFrame.OwnerType != OwnerTypeEnum.Contributor)
        {
            throw new Exception("Only a contributor can submit this form");
        }

        CurrentFrame.OwnerContactId = contactId;
        CurrentFrame.FrameComment = commentary;
        CurrentFrame.LastUpdated = DateTime.Now;
        CurrentFrame.Status = InputFormStatusEnum.Submitted;

        _lastNonSystemFrame = null; //  Basically flush the cache
        DataFrames.Add(CurrentFrame);
        CurrentFrame = CreateNewApproverFrame();
        ValidateState();
    }

    /// <summary>
    /// Takes back a submission the approver has not yet commented on. The newest non-system history
    /// frame must be the contributor's, so after a rejection, where that frame is the approver's,
    /// this throws. The submitted frame becomes current again with status None, and the pending
    /// approver frame is discarded.
    /// </summary>
    public void RecallSubmittedFrame()
    {
        if (CurrentFrame.OwnerType == OwnerTypeEnum.Approver && CurrentFrame.CellComments.Any())
        {
            throw new Exception("This form can not be recalled because the Approver has already made comments.");
        }

        var baseFrame = DataFrames.LastOrDefault(f => f.OwnerType != OwnerTypeEnum.System);
        if (baseFrame == null)
        {
            throw new Exception("There is nothing to recall");
        }

        if (baseFrame.OwnerType != OwnerTypeEnum.Contributor)
        {
            throw new Exception("This form can not be recalled because the last data frame does not belong to the contributor.");
        }

        CurrentFrame = baseFrame;
        CurrentFrame.Status = InputFormStatusEnum.None;

        _lastNonSystemFrame = null;
        DataFrames.Remove(baseFrame);
        ValidateState();
    }

    /// <summary>
    /// Undoes an approval and is valid only while CurrentFrame is the None frame that Approve
    /// leaves behind. The approved frame returns as the working approver frame with status None, so
    /// IsApproved turns false and the approver can decide again.
    /// </summary>
    public void RecallApprovedFrame()
    {
        if (CurrentFrame.OwnerType != OwnerTypeEnum.None)
        {
            throw new Exception("Unexpected current frame state");
        }

        var baseFrame = DataFrames.LastOrDefault(f => f.OwnerType != OwnerTypeEnum.System);
        if (baseFrame == null)
        {
            throw new Exception("There is nothing to recall");
        }

        if (baseFrame.OwnerType != OwnerTypeEnum.Approver)
        {
            throw new Exception("This form can not be recalled because the last data frame does not belong to the approver.");
        }

        CurrentFrame = baseFrame;
        CurrentFrame.Status = InputFormStatusEnum.None;

        _lastNonSystemFrame = null;
        DataFrames.Remove(baseFrame);
        ValidateState();
    }

    /// <summary>
    /// The rejected frame is stored first, then the contributor gets a new frame seeded with the
    /// last submission's frame comment, values and comments. The new frame refers to the same list
    /// objects as that stored frame, so changing those lists in place would also change history.
    /// </summary>
    public void Reject(string commentary, string contactId)
    {
        if (CurrentFrame.OwnerType != OwnerTypeEnum.Approver)
        {
            throw new Exception("Only an approver can reject this form");
        }

        CurrentFrame.OwnerContactId = contactId;
        CurrentFrame.FrameComment = commentary;
        CurrentFrame.LastUpdated = DateTime.Now;
        CurrentFrame.Status = InputFormStatusEnum.Rejected;

        _lastNonSystemFrame = null; //  Basically flush the cache
        DataFrames.Add(CurrentFrame);
        var lastContributorFrame = DataFrames.LastOrDefault(x => x.OwnerType == OwnerTypeEnum.Contributor);
        if (lastContributorFrame == null)
        {
            throw new Exception("Missing contributor frame");
        }

        CurrentFrame = CreateNewContributorFrame(lastContributorFrame);
        ValidateState();
    }

    /// <summary>
    /// After approval the working frame is owned by None, which blocks the save, submit, reject and
    /// approve methods until RecallApprovedFrame or ResetForm.
    /// </summary>
    public void Approve(string commentary, string contactId)
    {
        if (CurrentFrame.OwnerType != OwnerTypeEnum.Approver)
        {
            throw new Exception("Only an approver can approve this form");
        }

        CurrentFrame.OwnerContactId = contactId;
        CurrentFrame.FrameComment = commentary;
        CurrentFrame.LastUpdated = DateTime.Now;
        CurrentFrame.Status = InputFormStatusEnum.Approved;

        _lastNonSystemFrame = null; //  Basically flush the cache
        DataFrames.Add(CurrentFrame);
        CurrentFrame = CreateNewNoneFrame();
        ValidateState();
    }

    /// <summary>
    /// With frameToCopy null the frame starts with fresh empty lists; otherwise it reuses that
    /// frame's lists and comment.
    /// </summary>
    private DataFrame CreateNewContributorFrame(DataFrame frameToCopy = null)
    {
        return new DataFrame
        {
            OwnerType = OwnerTypeEnum.Contributor,
            OwnerContactId = ContactId,
            LastUpdated = DateTime.Now,
            Status = InputFormStatusEnum.None,
            FrameComment = frameToCopy?.FrameComment,
            CellValues = frameToCopy?.CellValues ?? new List<TupleValue>(),
            CellComments = frameToCopy?.CellComments ?? new List<TupleComment>()
        };
    }

    private DataFrame CreateNewApproverFrame()
    {
        return new DataFrame
        {
            OwnerType = OwnerTypeEnum.Approver,
            LastUpdated = DateTime.Now,
            Status = InputFormStatusEnum.None
        };
    }

    private DataFrame CreateNewNoneFrame()
    {
        return new DataFrame
        {
            OwnerType = OwnerTypeEnum.None,
            LastUpdated = DateTime.Now,
            Status = InputFormStatusEnum.None
        };
    }

    /// <summary>
    /// System frames carry cell values and a file id only; they have no owner contact or comments.
    /// </summary>
    private DataFrame CreateNewSystemRefreshFrame(string fileId, List<TupleValue> cellValues)
    {
        return new DataFrame
        {
            InputFileId = fileId,
            OwnerType = OwnerTypeEnum.System,
            LastUpdated = DateTime.Now,
            Status = InputFormStatusEnum.SystemRefresh,
            CellValues = cellValues
        };
    }

    private void ValidateState()
    {
    }

    /// <summary>
    /// A null result is not kept, so with no non-system frames the search runs again on every call.
    /// </summary>
    private DataFrame GetLastNonSystemFrame()
    {
        return _lastNonSystemFrame ??= DataFrames.LastOrDefault(x => x.OwnerType != OwnerTypeEnum.System);
    }

    private DataFrame GetLastSystemFrame()
    {
        return DataFrames.Last(x => x.OwnerType == OwnerTypeEnum.System);
    }

    /// <summary>
    /// Finds the non-system frame just before the newest one. With no non-system frame,
    /// IndexOf(null) gives -1, Take(-1) is empty, and null is returned.
    /// </summary>
    private DataFrame GetPreviousNonSystemFrame()
    {
        var lastFrame = GetLastNonSystemFrame();
        var lastIndex = DataFrames.IndexOf(lastFrame);
        return DataFrames.Take(lastIndex).ToList().LastOrDefault(x => x.OwnerType != OwnerTypeEnum.System);
    }

    /// <summary>
    /// The order of checks matters. A rejected form already has a new contributor frame, possibly
    /// holding values, yet reports Rejected because that check runs before IsStarted. The None
    /// frame left after approval gives Approved.
    /// </summary>
    public string GetStatusString()
    {
        if (IsRejected)
        {
            return "Rejected";
        }

        if (IsSubmitted)
        {
            return "Submitted";
        }

        if (IsApproved)
        {
            return "Approved";
        }

        if (IsStarted)
        {
            return "In Progress";
        }

        return "Not Started";
    }

    /// <summary>
    /// Describes the step before the latest one, for example Submitted when the latest is an
    /// approval. With no earlier non-system frame it reports In Progress.
    /// </summary>
    public string GetPreviousStatusString()
    {
        var frame = GetPreviousNonSystemFrame();
        if (frame == null)
        {
            return "In Progress";
        }
        var isSubmitted = frame.OwnerType == OwnerTypeEnum.Contributor && frame.Status == InputFormStatusEnum.Submitted;
        var isRejected = frame.OwnerType == OwnerTypeEnum.Approver && frame.Status == InputFormStatusEnum.Rejected;
        var isApproved = frame.OwnerType == OwnerTypeEnum.Approver && frame.Status == InputFormStatusEnum.Approved;

        if (isRejected)
        {
            return "Rejected";
        }

        if (isSubmitted)
        {
            return "Submitted";
        }

        if (isApproved)
        {
            return "Approved";
        }

        return "In Progress";
    }
}

/// <summary>
/// One cell's value, keyed by form name, cell name and tuple, keeping both the original and the
/// modified value.
/// </summary>
[SuppressMessage("ReSharper", "ClassWithVirtualMembersNeverInherited.Global")]
public class TupleValue
{
    [JsonProperty]
    public string FormName { get; set; }

    [JsonProperty]
    public string CellName { get; set; }

    [JsonProperty]
    public string Tuple { get; set; }

    [JsonProperty]
    public string OriginalValue { get; set; }

    [JsonProperty]
    public string ModifiedValue { get; set; }
}

/// <summary>
/// A comment on one cell, keyed the same way as TupleValue.
/// </summary>
[SuppressMessage("ReSharper", "ClassWithVirtualMembersNeverInherited.Global")]
public class TupleComment
{
    [JsonProperty]
    public string FormName { get; set; }

    [JsonProperty]
    public string CellName { get; set; }

    [JsonProperty]
    public string Tuple { get; set; }

    [JsonProperty]
    public string Comment { get; set; }
}
