/*
 * Holds a request for change, its dates and one Decision per reviewer. BuildRequestForChange
 * creates it from a policy and a work order. Cancel, SetLastMonitoredDate and Settle change it and
 * write it through RequestForChangeDAO using its Session. Settle is internal and is reached from
 * Decision.Save after each reviewer action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.DAO.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.BOM.ChangeManagement
{
    public enum RequestForChangeStatus
    {
        Pending,
        Approved,
        Rejected,
        Cancelled
    }

    /// <summary>
    /// A work order's request for change: the decisions of its policy's reviewers, and the state
    /// they have brought it to. It saves itself through the session it was read or created with.
    /// </summary>
    public class RequestForChange
    {
        /// <summary>
        /// BuildRequestForChange leaves this null, so a new request must have it set before Cancel
        /// or any other write.
        /// </summary>
        internal DBSession Session { get; set; }

        public int Id { get; internal set; }

        public int WorkOrderId { get; internal set; }

        public int PolicyId { get; internal set; }

        public RequestForChangeStatus Status { get; internal set; }

        public DateTime CreatedDate { get; internal set; }

        public DateTime? DueDate { get; internal set; }

        public DateTime? LastMonitoredDate { get; internal set; }

        public DateTime? ClosedDate { get; internal set; }

        public int RequiredNumberOfApprovals { get; internal set; }

        public List<Decision> Decisions { get; } = new List<Decision>();

        /// <summary>
        /// The approval count is copied from the policy, so later policy edits do not change
        /// existing requests. Id stays 0, and the new decisions have no Session or
        /// RequestForChangeId.
        /// </summary>
        public static RequestForChange BuildRequestForChange(ChangeManagementPolicy policy, WorkOrder workOrder, DateTime createdDate, DateTimeType createdDateType,
                                                             DateTime? dueDate, DateTimeType dueDateType)
        {
            ValueUtility.AssertNotNullObject("policy", policy);
            ValueUtility.AssertNotNullObject("workOrder", workOrder);

            var requestForChange = new RequestForChange
            {
                WorkOrderId = workOrder.Id,
                PolicyId = policy.Id,
                Status = RequestForChangeStatus.Pending,
                CreatedDate = createdDate,
                DueDate = dueDate,
                RequiredNumberOfApprovals = policy.RequiredNumberOfApprovals
            };
            // OrderBy is stable, so reviewers with equal Order keep their list order.
            foreach (ChangeReviewer reviewer in policy.Reviewers.OrderBy(r => r.Order))
            {
                requestForChange.Decisions.Add(new Decision { Reviewer = reviewer.User, ReviewerOrder = reviewer.Order, Status = DecisionStatus.Pending });
            }
            return requestForChange;
        }

        /// <summary>
        /// Cancels whatever the current status is.
        /// </summary>
        public void Cancel(DateTime date, DateTimeType dateType)
        {
            Status = RequestForChangeStatus.Cancelled;
            ClosedDate = date;
            RequestForChangeDAO.Instance().Update(Session, this);
        }

        public void SetLastMonitoredDate(DateTime date, DateTimeType dateType)
        {
            LastMonitoredDate = date;
            RequestForChangeDAO.Instance().Update(Session, this);
        }

        /// <summary>
        /// A pending request is approved once enough decisions approve it, and rejected once the
        /// approved and undecided ones together can no longer reach that number.
        /// </summary>
        internal void Settle(DateTime date)
        {
            if (Status != RequestForChangeStatus.Pending)
            {
                return;
            }

            // For example, with 2 approvals required and decisions Approved, Rejected and Pending:
            // approved is 1 and undecided is 1, and 1 + 1 is not below 2, so the request stays
            // Pending. If the last decision is then rejected, 1 + 0 < 2 and the request becomes
            // Rejected.
            int approved = Decisions.Count(d => d.Status == DecisionStatus.Approved);
            int undecided = Decisions.Count(d => d.Status == DecisionStatus.Pending || d.Status == DecisionStatus.InformationRequested);
            if (approved >= RequiredNumberOfApprovals)
            {
                Status = RequestForChangeStatus.Approved;
            }
            else if (approved + undecided < RequiredNumberOfApprovals)
            {
                Status = RequestForChangeStatus.Rejected;
            }
            else
            {
                return;
            }
            // Reached only when the status has just changed. Otherwise nothing is written.
            ClosedDate = date;
            RequestForChangeDAO.Instance().Update(Session, this);
        }
    }
}
