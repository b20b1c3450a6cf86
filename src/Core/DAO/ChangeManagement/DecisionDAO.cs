/*
 * Persists reviewers' decisions on requests for change, and the notes on those decisions. Find
 * reads decisions with the reviewer's name and email, attaches the session to each, and loads each
 * decision's notes oldest first; Retrieve and FindByRequestForChangeId both go through it. Create
 * inserts a decision and sets its new Id and session on it. Update changes reviewer, status,
 * decider and date, but never the request or the order. InsertNote writes a note and sets its Id.
 * Status is stored as the enum member's name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DAO.ChangeManagement
{
    public class DecisionDAO
    {
        private static readonly DecisionDAO SharedInstance = new DecisionDAO();

        public static DecisionDAO Instance()
        {
            return SharedInstance;
        }

        public Decision Retrieve(DBSession session, int decisionId)
        {
            // No matching row throws ObjectNotFoundException.
            Decision decision = Find(session, "where d.Id = @p0", decisionId).FirstOrDefault();
            if (decision == null)
            {
                throw new ObjectNotFoundException("Decision", decisionId);
            }
            return decision;
        }

        public List<Decision> FindByRequestForChangeId(DBSession session, int requestForChangeId)
        {
            // Decisions come in reviewer order, and ties are broken by Id.
            return Find(session, "where d.RequestForChangeId = @p0 order by d.ReviewerOrder, d.Id", requestForChangeId);
        }

        /// <summary>
        /// A reviewer sees its decisions on requests that are still pending.
        /// </summary>
        public int GetViewableDecisionCountForReviewer(DBSession session, int userId)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // Counts decisions assigned to the user whose request is Pending, whatever the
            // decision's own status. For example, 3 decisions of which 2 are on Pending requests
            // gives 2. Status is compared as the enum name text.
            return Convert.ToInt32(session.ExecuteScalar(
                "select count(*) from Decision d join RequestForChange r on r.Id = d.RequestForChangeId where d.ReviewerId = @p0 and r.Status = @p1",
                userId, RequestForChangeStatus.Pending.ToString()));
        }

        public void Create(DBSession session, Decision decision)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("decision", decision);

            // RequestForChangeId and Reviewer must already be set; RequestForChangeDAO.Create sets
            // the request id before calling this.
            decision.Id = Convert.ToInt32(session.ExecuteScalar(
                "insert into Decision (RequestForChangeId, ReviewerId, ReviewerOrder, Status, DecidedBy, DecisionDate) "
                + "values (@p0, @p1, @p2, @p3, @p4, @p5); select last_insert_rowid();",
                decision.RequestForChangeId, decision.Reviewer.Id, decision.ReviewerOrder, decision.Status.ToString(), decision.DecidedBy, decision.DecisionDate));
            // The session is attached only after the insert succeeds, matching what Find does for
            // loaded decisions.
            decision.Session = session;
        }

        public void Update(DBSession session, Decision decision)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("decision", decision);

            // RequestForChangeId and ReviewerOrder are not written, so they stay as they were
            // created.
            session.ExecuteNonQuery("update Decision set ReviewerId = @p0, Status = @p1, DecidedBy = @p2, DecisionDate = @p3 where Id = @p4",
                decision.Reviewer.Id, decision.Status.ToString(), decision.DecidedBy, decision.DecisionDate, decision.Id);
        }

        public void InsertNote(DBSession session, DecisionNote note)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("note", note);

            // The generated key is written back to the note.
            note.Id = Convert.ToInt32(session.ExecuteScalar(
                "insert into DecisionNote (DecisionId, CreatedBy, CreatedDate, NoteText) values (@p0, @p1, @p2, @p3); select last_insert_rowid();",
                note.DecisionId, note.CreatedBy, note.CreatedDate, note.NoteText));
        }

        private List<Decision> Find(DBSession session, string where, int id)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // The where text is appended as-is and binds its one value to @p0. The left join keeps
            // decisions whose reviewer row is missing.
            List<Decision> decisions = session.Read(
                "select d.*, u.FullName, u.Email from Decision d left join TIUSER u on u.USERID = d.ReviewerId " + where, Map, id);
            foreach (Decision decision in decisions)
            {
                decision.Session = session;
                // This issues one note query per decision. Notes come by CreatedDate, with Id
                // breaking ties.
                decision.Notes.AddRange(session.Read("select * from DecisionNote where DecisionId = @p0 order by CreatedDate, Id", MapNote, decision.Id));
            }
            return decisions;
        }

        private static Decision Map(IDataRecord record)
        {
            // Status must be an exact DecisionStatus name, or Enum.Parse throws. Null DecidedBy
            // and DecisionDate columns stay null.
            return new Decision
            {
                Id = record.GetInt("Id"),
                RequestForChangeId = record.GetInt("RequestForChangeId"),
                Reviewer = User.FromRecord(record, "ReviewerId"),
                ReviewerOrder = record.GetInt("ReviewerOrder"),
                Status = Enum.Parse<DecisionStatus>(record.GetString("Status")),
                DecidedBy = record.GetNullableInt("DecidedBy"),
                DecisionDate = record.GetNullableDateTime("DecisionDate")
            };
        }

        private static DecisionNote MapNote(IDataRecord record)
        {
            // Reading .Value on a null CreatedDate throws InvalidOperationException, so every
            // stored note needs a created date.
            return new DecisionNote
            {
                Id = record.GetInt("Id"),
                DecisionId = record.GetInt("DecisionId"),
                CreatedBy = record.GetString("CreatedBy"),
                CreatedDate = record.GetNullableDateTime("CreatedDate").Value,
                NoteText = record.GetString("NoteText")
            };
        }
    }
}
