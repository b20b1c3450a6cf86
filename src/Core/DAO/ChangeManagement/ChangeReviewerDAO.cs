/*
 * Reads and writes a policy's reviewers in ChangeReviewer, each a user paired with an order
 * number. Reads join TIUSER for name and email and return reviewers in ascending ReviewerOrder.
 * Saving deletes the policy's stored reviewers and inserts the given ones, so the stored set ends
 * up equal to the given set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DAO.ChangeManagement
{
    public class ChangeReviewerDAO
    {
        private static readonly ChangeReviewerDAO SharedInstance = new ChangeReviewerDAO();

        public static ChangeReviewerDAO Instance()
        {
            return SharedInstance;
        }

        public int GetPolicyCountForUser(DBSession session, int userId)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // distinct counts each policy once. For example, rows (policy 1, user 5), (1, 5) and
            // (2, 5) give 2 for user 5.
            return Convert.ToInt32(session.ExecuteScalar("select count(distinct PolicyId) from ChangeReviewer where UserId = @p0", userId));
        }

        public List<ChangeReviewer> FindByPolicyId(DBSession session, int policyId)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // The left join still returns a reviewer whose TIUSER row is missing, with null name
            // and email.
            return session.Read(
                "select r.UserId, r.ReviewerOrder, u.FullName, u.Email from ChangeReviewer r left join TIUSER u on u.USERID = r.UserId "
                + "where r.PolicyId = @p0 order by r.ReviewerOrder",
                Map, policyId);
        }

        /// <summary>
        /// Replaces the policy's stored reviewers with the given ones.
        /// </summary>
        public void SaveForPolicy(DBSession session, int policyId, IEnumerable<ChangeReviewer> reviewers)
        {
            // The session check happens inside DeleteForPolicy. Each reviewer's User must be set,
            // since its Id is read for the insert.
            DeleteForPolicy(session, policyId);
            foreach (ChangeReviewer reviewer in reviewers)
            {
                // Orders are stored as given, without renumbering, so two reviewers with the same
                // order are both kept.
                session.ExecuteNonQuery("insert into ChangeReviewer (PolicyId, UserId, ReviewerOrder) values (@p0, @p1, @p2)",
                    policyId, reviewer.User.Id, reviewer.Order);
            }
        }

        public void DeleteForPolicy(DBSession session, int policyId)
        {
            ValueUtility.AssertNotNullObject("session", session);

            session.ExecuteNonQuery("delete from ChangeReviewer where PolicyId = @p0", policyId);
        }

        private static ChangeReviewer Map(IDataRecord record)
        {
            return new ChangeReviewer(User.FromRecord(record, "UserId"), record.GetInt("ReviewerOrder"));
        }
    }
}
