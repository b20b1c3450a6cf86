/*
 * Stores change-management policies with their ordered reviewers, and implements IPolicyDAO so the
 * rules engine can load and save them as RulesPolicy. Every read goes through Find: it selects
 * policies left-joined to TIUSER for the owner's name and email, builds each with Map, then loads
 * each policy's reviewers through ChangeReviewerDAO. Save writes the policy row, then replaces its
 * reviewers. Delete removes the reviewers before the policy row. The shared instance holds no
 * state; all work goes through the session passed in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DAO.ChangeManagement
{
    public class ChangeManagementPolicyDAO : IPolicyDAO
    {
        private static readonly ChangeManagementPolicyDAO SharedInstance = new ChangeManagementPolicyDAO();

        public static ChangeManagementPolicyDAO Instance()
        {
            return SharedInstance;
        }

        public ChangeManagementPolicyCollection FindAllEnabledChangeManagementPolicies(DBSession session)
        {
            var policies = new ChangeManagementPolicyCollection();
            // Enabled is stored as an integer, so only rows holding 1 are returned, in Id order.
            policies.AddRange(Find(session, "where p.Enabled = 1 order by p.Id"));
            return policies;
        }

        public ChangeManagementPolicy Retrieve(DBSession session, object id)
        {
            // The id is converted with Convert.ToInt32, so 12, 12L and "12" all look up policy 12.
            // A non-numeric string throws FormatException.
            ValueUtility.AssertNotNullObject("id", id);

            ChangeManagementPolicy policy = Find(session, "where p.Id = @p0", Convert.ToInt32(id)).FirstOrDefault();
            if (policy == null)
            {
                // A missing row throws rather than returning null.
                throw new ObjectNotFoundException("ChangeManagementPolicy", id);
            }
            return policy;
        }

        public IEnumerable<RulesPolicy> FindAllEnabledPolicies(DBSession session)
        {
            // Gives the rules engine the same enabled policies as the typed method.
            return FindAllEnabledChangeManagementPolicies(session);
        }

        /// <summary>
        /// Inserts a new policy (Id 0) or updates a stored one; either way its reviewers replace the
        /// stored ones.
        /// </summary>
        public void Save(DBSession session, RulesPolicy policy)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("policy", policy);

            // Any RulesPolicy that is not a ChangeManagementPolicy makes this cast throw
            // InvalidCastException.
            var changeManagementPolicy = (ChangeManagementPolicy)policy;
            // Array positions map to @p0 through @p14 in both statements below. The insert uses
            // the first 14 values; the update also uses Id at @p14 in its where clause. A policy
            // with no User stores a null UserId.
            object[] values =
            {
                changeManagementPolicy.Name, changeManagementPolicy.Enabled, changeManagementPolicy.Instructions, changeManagementPolicy.TimeToApprovalDays,
                changeManagementPolicy.TimeToApprovalHours, changeManagementPolicy.ShouldObeyOperatingHours, changeManagementPolicy.RequiredNumberOfApprovals,
                changeManagementPolicy.User == null ? (int?)null : changeManagementPolicy.User.Id, changeManagementPolicy.Department, changeManagementPolicy.Location,
                changeManagementPolicy.Type, changeManagementPolicy.SubType, changeManagementPolicy.Category, changeManagementPolicy.Priority, changeManagementPolicy.Id
            };
            // Id 0 marks a policy that has never been stored.
            if (changeManagementPolicy.Id == 0)
            {
                // last_insert_rowid() in the same batch returns the new row's key. It is written
                // back to the policy before the reviewer save below, which needs it.
                changeManagementPolicy.Id = Convert.ToInt32(session.ExecuteScalar(
                    "insert into ChangeManagementPolicy (Name, Enabled, Instructions, TimeToApprovalDays, TimeToApprovalHours, ObeyOperatingHours, "
                    + "RequiredNumberOfApprovals, UserId, Department, Location, Type, SubType, Category, Priority) "
                    + "values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13); select last_insert_rowid();",
                    values));
            }
            else
            {
                session.ExecuteNonQuery(
                    "update ChangeManagementPolicy set Name = @p0, Enabled = @p1, Instructions = @p2, TimeToApprovalDays = @p3, TimeToApprovalHours = @p4, "
                    + "ObeyOperatingHours = @p5, RequiredNumberOfApprovals = @p6, UserId = @p7, Department = @p8, Location = @p9, Type = @p10, "
                    + "SubType = @p11, Category = @p12, Priority = @p13 where Id = @p14",
                    values);
            }
            // Runs after the insert or update so the policy Id is known. Because reviewers are
            // replaced, an empty Reviewers list clears all stored reviewers for this policy.
            ChangeReviewerDAO.Instance().SaveForPolicy(session, changeManagementPolicy.Id, changeManagementPolicy.Reviewers);
        }

        public void Delete(DBSession session, RulesPolicy policy)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("policy", policy);

            // Reviewers are removed first, so no ChangeReviewer row is left pointing at the
            // deleted policy.
            ChangeReviewerDAO.Instance().DeleteForPolicy(session, policy.Id);
            session.ExecuteNonQuery("delete from ChangeManagementPolicy where Id = @p0", policy.Id);
        }

        private List<ChangeManagementPolicy> Find(DBSession session, string where, params object[] values)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // The left join keeps policies with no user, or whose user row is gone; their FullName
            // and Email come back null. The where text is appended as-is, and values bind to @p0
            // and upward.
            List<ChangeManagementPolicy> policies = session.Read(
                "select p.*, u.FullName, u.Email from ChangeManagementPolicy p left join TIUSER u on u.USERID = p.UserId " + where, Map, values);
            foreach (ChangeManagementPolicy policy in policies)
            {
                // This issues one more query per policy, so reading n policies costs n + 1
                // queries.
                policy.Reviewers.AddRange(ChangeReviewerDAO.Instance().FindByPolicyId(session, policy.Id));
            }
            return policies;
        }

        private static ChangeManagementPolicy Map(IDataRecord record)
        {
            // Integer flags become true for any nonzero value. User is built only when UserId is
            // not null.
            return new ChangeManagementPolicy
            {
                Id = record.GetInt("Id"),
                Name = record.GetString("Name"),
                Enabled = record.GetInt("Enabled") != 0,
                Instructions = record.GetString("Instructions"),
                TimeToApprovalDays = record.GetInt("TimeToApprovalDays"),
                TimeToApprovalHours = record.GetInt("TimeToApprovalHours"),
                ShouldObeyOperatingHours = record.GetInt("ObeyOperatingHours") != 0,
                RequiredNumberOfApprovals = record.GetInt("RequiredNumberOfApprovals"),
                User = record.GetNullableInt("UserId") == null ? null : User.FromRecord(record, "UserId"),
                Department = record.GetString("Department"),
                Location = record.GetString("Location"),
                Type = record.GetString("Type"),
                SubType = record.GetString("SubType"),
                Category = record.GetString("Category"),
                Priority = record.GetString("Priority")
            };
        }
    }
}
