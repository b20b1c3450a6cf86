/*
 * Holds one reviewer's decision and the actions that change it. Each action stores the decision
 * through DecisionDAO before retrieving the owning request and calling its Settle, so the
 * retrieval comes after the new status is written. Settle may then close the request. Also here
 * are the notes kept on a decision, a sort for them, and the rows the approval workflow lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.DAO.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.BOM.ChangeManagement
{
    /// <summary>
    /// Settle counts InformationRequested the same as Pending, as still undecided.
    /// </summary>
    public enum DecisionStatus
    {
        Pending,
        Approved,
        Rejected,
        InformationRequested
    }

    /// <summary>
    /// One reviewer's decision on a request for change. Each action saves the decision, adds its
    /// note when there is note text, and then settles the request.
    /// </summary>
    public class Decision
    {
        /// <summary>
        /// Must be set before any action, because Save writes through it.
        /// </summary>
        internal DBSession Session { get; set; }

        public int Id { get; internal set; }

        public int RequestForChangeId { get; internal set; }

        public User Reviewer { get; internal set; }

        public string DecisionReviewerFullName
        {
            get
            {
                return Reviewer.FullName;
            }
        }

        public int ReviewerOrder { get; internal set; }

        public DecisionStatus Status { get; internal set; }

        public int? DecidedBy { get; internal set; }

        public DateTime? DecisionDate { get; internal set; }

        public DecisionNoteCollection Notes { get; } = new DecisionNoteCollection();

        public void Approve(int userId, DateTime date, DateTimeType dateType, string noteCreatedBy, string noteText)
        {
            Decide(DecisionStatus.Approved, userId, date, noteCreatedBy, noteText);
        }

        public void Reject(int userId, DateTime date, DateTimeType dateType, string noteCreatedBy, string noteText)
        {
            Decide(DecisionStatus.Rejected, userId, date, noteCreatedBy, noteText);
        }

        /// <summary>
        /// Unlike Approve and Reject, this sets no DecidedBy or DecisionDate.
        /// </summary>
        public void RequestInformation(int userId, DateTime date, DateTimeType dateType, string noteCreatedBy, string noteText)
        {
            Status = DecisionStatus.InformationRequested;
            Save(date, noteCreatedBy, noteText);
        }

        /// <summary>
        /// Returns the decision to Pending. Settle counts that as undecided, as it did
        /// InformationRequested.
        /// </summary>
        public void RespondToInformationRequest(DateTime date, DateTimeType dateType, string noteCreatedBy, string noteText)
        {
            Status = DecisionStatus.Pending;
            Save(date, noteCreatedBy, noteText);
        }

        /// <summary>
        /// Resets the status to Pending, while DecidedBy and DecisionDate keep whatever values they
        /// held.
        /// </summary>
        public void ReassignDecisionReviewer(User user, DateTime date, DateTimeType dateType, string noteCreatedBy, string noteText)
        {
            ValueUtility.AssertNotNullObject("user", user);

            Reviewer = user;
            Status = DecisionStatus.Pending;
            Save(date, noteCreatedBy, noteText);
        }

        private void Decide(DecisionStatus status, int userId, DateTime date, string noteCreatedBy, string noteText)
        {
            Status = status;
            DecidedBy = userId;
            DecisionDate = date;
            Save(date, noteCreatedBy, noteText);
        }

        private void Save(DateTime date, string noteCreatedBy, string noteText)
        {
            DecisionDAO.Instance().Update(Session, this);
            // No note row is inserted when the text is null or empty, yet the decision is still
            // saved and the request settled.
            if (!ValueUtility.IsEmptyOrNullString(noteText))
            {
                var note = new DecisionNote { DecisionId = Id, CreatedBy = noteCreatedBy, CreatedDate = date, NoteText = noteText };
                DecisionDAO.Instance().InsertNote(Session, note);
                Notes.Add(note);
            }
            // Settle returns at once unless the request is Pending.
            RequestForChangeDAO.Instance().Retrieve(Session, RequestForChangeId).Settle(date);
        }
    }

    public class DecisionNote
    {
        public int Id { get; internal set; }

        public int DecisionId { get; internal set; }

        public string CreatedBy { get; internal set; }

        public DateTime CreatedDate { get; internal set; }

        public string NoteText { get; internal set; }
    }

    public class DecisionNoteCollection : List<DecisionNote>
    {
        /// <summary>
        /// Sorts by any DecisionNote property, named as a string. An unknown name gives a null
        /// descriptor, and the assert throws.
        /// </summary>
        public void ApplySort(string propertyName, ListSortDirection direction)
        {
            PropertyDescriptor property = TypeDescriptor.GetProperties(typeof(DecisionNote))[propertyName];
            ValueUtility.AssertNotNullObject("propertyName", property);

            // Dates are stored to the second, so ties fall back on Id, the order the notes were made in.
            List<DecisionNote> sorted = direction == ListSortDirection.Ascending
                ? this.OrderBy(n => property.GetValue(n)).ThenBy(n => n.Id).ToList()
                : this.OrderByDescending(n => property.GetValue(n)).ThenByDescending(n => n.Id).ToList();
            // The sorted notes are put back into this same list, so holders of the collection see
            // the new order. For example, two notes with one CreatedDate and Ids 4 and 7 come out
            // 4, 7 ascending and 7, 4 descending.
            Clear();
            AddRange(sorted);
        }
    }

    /// <summary>
    /// One request for change as the approval workflow lists it.
    /// </summary>
    public class ApprovalWorkflowInfo
    {
        public int RequestForChangeId { get; internal set; }

        public int WorkOrderId { get; internal set; }

        public string PolicyName { get; internal set; }

        public RequestForChangeStatus Status { get; internal set; }

        public DateTime? DueDate { get; internal set; }
    }

    public class ApprovalWorkflowInfoCollection : List<ApprovalWorkflowInfo>
    {
    }
}
