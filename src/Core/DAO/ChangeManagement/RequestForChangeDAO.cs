/*
 * Stores the requests for change raised on work orders under a policy, with their reviewer
 * decisions. Create inserts the request, then each of its decisions, first setting each decision's
 * RequestForChangeId to the new Id. Update writes only status and the monitored and closed dates.
 * Every read goes through Find, which attaches the session and loads each request's decisions, and
 * each decision loads its notes, so one read issues further queries per row. Counts and the
 * overdue search compare Status with the enum member's name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DAO.ChangeManagement
{
    public class RequestForChangeDAO
    {
        private static readonly RequestForChangeDAO SharedInstance = new RequestForChangeDAO();

        public static RequestForChangeDAO Instance()
        {
            return SharedInstance;
        }

        public void Create(DBSession session, RequestForChange requestForChange)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("requestForChange", requestForChange);

            // The new key is written back before the decisions are created, because each decision
            // stores it.
            requestForChange.Id = Convert.ToInt32(session.ExecuteScalar(
                "insert into RequestForChange (WOID, PolicyId, Status, CreatedDate, DueDate, LastMonitoredDate, ClosedDate, RequiredNumberOfApprovals) "
                + "values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7); select last_insert_rowid();",
                requestForChange.WorkOrderId, requestForChange.PolicyId, requestForChange.Status.ToString(), requestForChange.CreatedDate,
                requestForChange.DueDate, requestForChange.LastMonitoredDate, requestForChange.ClosedDate, requestForChange.RequiredNumberOfApprovals));
            requestForChange.Session = session;
            // Decisions are inserted after their request, in list order.
            foreach (Decision decision in requestForChange.Decisions)
            {
                decision.RequestForChangeId = requestForChange.Id;
                DecisionDAO.Instance().Create(session, decision);
            }
        }

        public void Update(DBSession session, RequestForChange requestForChange)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("requestForChange", requestForChange);

            // Work order, policy, created and due dates and required approvals are fixed after
            // creation, and decisions are not saved here.
            session.ExecuteNonQuery("update RequestForChange set Status = @p0, LastMonitoredDate = @p1, ClosedDate = @p2 where Id = @p3",
                requestForChange.Status.ToString(), requestForChange.LastMonitoredDate, requestForChange.ClosedDate, requestForChange.Id);
        }

        public RequestForChange Retrieve(DBSession session, int requestForChangeId)
        {
            return FindOne(session, "where Id = @p0", requestForChangeId);
        }

        public RequestForChange GetByWorkOrderId(DBSession session, int workOrderId)
        {
            // The query has no order by, so if a work order has several requests, which one comes
            // back is left to the database.
            return FindOne(session, "where WOID = @p0", workOrderId);
        }

        public long GetPendingRequestForChangeCount(DBSession session, int workOrderId)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // The scalar is unboxed straight to long, so it must come back as a 64-bit integer.
            return (long)session.ExecuteScalar("select count(*) from RequestForChange where WOID = @p0 and Status = @p1",
                workOrderId, RequestForChangeStatus.Pending.ToString());
        }

        public long GetRequestForChangeCount(DBSession session, int workOrderId)
        {
            ValueUtility.AssertNotNullObject("session", session);

            return (long)session.ExecuteScalar("select count(*) from RequestForChange where WOID = @p0", workOrderId);
        }

        public IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids)
        {
            ValueUtility.AssertNotNullObject("ids", ids);

            // An empty list returns an empty result without querying, since "in ()" would not be
            // valid SQL.
            if (ids.Count == 0)
            {
                return new List<RequestForChange>();
            }
            // For example, 3 ids give "@p0, @p1, @p2", and the ids bind in the same order.
            string parameters = string.Join(", ", Enumerable.Range(0, ids.Count).Select(i => "@p" + i));
            // Cast copies the non-generic list's elements into the params array.
            return Find(session, "where WOID in (" + parameters + ") order by Id", ids.Cast<object>().ToArray());
        }

        /// <summary>
        /// Pending requests whose due date has passed by now and that were not monitored since.
        /// </summary>
        public List<RequestForChange> FindOverdueRequestForChanges(DBSession session, DateTime now)
        {
            // For example, DueDate 10:00 and now 11:00 with a null LastMonitoredDate matches. Once
            // LastMonitoredDate is set to a time at or after DueDate, the request stops matching.
            // A null DueDate never matches, because a comparison with null is not true.
            return Find(session, "where Status = @p0 and DueDate <= @p1 and (LastMonitoredDate is null or LastMonitoredDate < DueDate) order by Id",
                RequestForChangeStatus.Pending.ToString(), now);
        }

        private RequestForChange FindOne(DBSession session, string where, int id)
        {
            // An empty result becomes ObjectNotFoundException naming the id that was searched for.
            RequestForChange requestForChange = Find(session, where, id).FirstOrDefault();
            if (requestForChange == null)
            {
                throw new ObjectNotFoundException("RequestForChange", id);
            }
            return requestForChange;
        }

        private List<RequestForChange> Find(DBSession session, string where, params object[] values)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // The where text is appended as-is and its values bind to @p0 and upward.
            List<RequestForChange> requestForChanges = session.Read("select * from RequestForChange " + where, Map, values);
            foreach (RequestForChange requestForChange in requestForChanges)
            {
                requestForChange.Session = session;
                requestForChange.Decisions.AddRange(DecisionDAO.Instance().FindByRequestForChangeId(session, requestForChange.Id));
            }
            return requestForChanges;
        }

        private static RequestForChange Map(IDataRecord record)
        {
            // CreatedDate must not be null, or .Value throws. The other dates may be null.
            return new RequestForChange
            {
                Id = record.GetInt("Id"),
                WorkOrderId = record.GetInt("WOID"),
                PolicyId = record.GetInt("PolicyId"),
                Status = Enum.Parse<RequestForChangeStatus>(record.GetString("Status")),
                CreatedDate = record.GetNullableDateTime("CreatedDate").Value,
                DueDate = record.GetNullableDateTime("DueDate"),
                LastMonitoredDate = record.GetNullableDateTime("LastMonitoredDate"),
                ClosedDate = record.GetNullableDateTime("ClosedDate"),
                RequiredNumberOfApprovals = record.GetInt("RequiredNumberOfApprovals")
            };
        }
    }
}
