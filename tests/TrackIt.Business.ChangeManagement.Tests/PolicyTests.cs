/*
 * Covers policy defaults, saving, updating, deleting, validation, and matching policies to work
 * orders and templates. Policies start from BuildChangeManagementPolicy and are saved with
 * PersistChangeManagementPolicy, directly or through TestDatabase.SavePolicy. Matching is checked
 * through TryGetPolicy for a single work order, through HasMatchingPolicies with and without its
 * assignments, and through HasAssignmentsMatchingPolicies for an incident template. The tests read
 * state back from the database instead of trusting the objects they saved.
 */
using System.Linq;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.DAO;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class PolicyTests
    {
        [Fact]
        public void PolicyIsBuiltSavedChangedAndDeleted()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                // A new policy is enabled, needs one approval and has no reviewers, so it must be
                // given at least one before it can be saved.
                ChangeManagementPolicy built = changeManagement.BuildChangeManagementPolicy();
                Assert.True(built.Enabled);
                Assert.Equal(1, built.RequiredNumberOfApprovals);
                Assert.Empty(built.Reviewers);

                ChangeManagementPolicy policy = database.SavePolicy(1, 3, 2);
                ChangeManagementPolicy stored = changeManagement.GetChangeManagementPolicy(database.Session, policy.Id);
                Assert.Equal(("IT changes", "IT", 1), (stored.Name, stored.Department, stored.TimeToApprovalDays));
                // SavePolicy(1, 3, 2) gives user 3 order 1 and user 2 order 2, and the read-back
                // list follows that order. Full names come from the user table, since SavePolicy
                // passes null names.
                Assert.Equal(new[] { "Cat Reviewer", "Bob Reviewer" }, stored.Reviewers.Select(r => r.FullName));

                stored.Name = "IT and HQ changes";
                stored.Location = "HQ";
                stored.Reviewers.Clear();
                // The new reviewer is again passed with a null name; the expected name comes from
                // the stored user.
                stored.Reviewers.Add(new ChangeReviewer(TestDatabase.User(4, null), 1));
                changeManagement.PersistChangeManagementPolicy(database.Session, stored);
                // Persisting a policy that already has an id updates it in place: there is still
                // exactly one policy.
                ChangeManagementPolicy changed = Assert.Single(changeManagement.GetAllChangeManagementPolicies(database.Session));
                Assert.Equal(("IT and HQ changes", "HQ"), (changed.Name, changed.Location));
                Assert.Equal("Dan Reviewer", Assert.Single(changed.Reviewers).FullName);

                changeManagement.DeleteChangeManagementPolicy(database.Session, changed);
                Assert.Empty(changeManagement.GetAllChangeManagementPolicies(database.Session));
                // After deletion, fetching by id throws instead of returning null.
                Assert.Throws<ObjectNotFoundException>(() => changeManagement.GetChangeManagementPolicy(database.Session, policy.Id));
            }
        }

        [Fact]
        public void PolicyWithoutReviewerOrCriterionIsRefusedAndNotSaved()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                ChangeManagementPolicy noReviewer = changeManagement.BuildChangeManagementPolicy();
                noReviewer.Name = "No reviewer";
                noReviewer.Department = "IT";
                ChangeManagementPolicy global = changeManagement.BuildChangeManagementPolicy();
                global.Name = "Everything";
                global.Reviewers.Add(new ChangeReviewer(TestDatabase.User(2, null), 1));

                // The checks below run in this order: no reviewer gives PolicyReviewersCountError.
                // A reviewer but no department, location, priority or user gives
                // GlobalPolicyNotAllowedError. Neither policy is stored.
                var refused = Assert.Throws<ChangeManagementException>(() => changeManagement.PersistChangeManagementPolicy(database.Session, noReviewer));
                Assert.Equal(ChangeManagementErrorCode.PolicyReviewersCountError, refused.ChangeManagementErrorCode);
                refused = Assert.Throws<ChangeManagementException>(() => changeManagement.PersistChangeManagementPolicy(database.Session, global));
                Assert.Equal(ChangeManagementErrorCode.GlobalPolicyNotAllowedError, refused.ChangeManagementErrorCode);
                Assert.Empty(changeManagement.GetAllChangeManagementPolicies(database.Session));
            }
        }

        [Fact]
        public void WorkOrderMatchesTheFirstEnabledPolicyWhoseSetCriteriaAllEqualItsValues()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                // Saves a policy with user 2 as the only reviewer so it passes the reviewer check.
                // A null priority or requestor leaves that criterion unset, and an unset criterion
                // accepts any value.
                ChangeManagementPolicy Save(string name, bool enabled, string department, string priority, int? requestorId)
                {
                    ChangeManagementPolicy policy = changeManagement.BuildChangeManagementPolicy();
                    (policy.Name, policy.Enabled, policy.Department, policy.Priority) = (name, enabled, department, priority);
                    policy.User = requestorId.HasValue ? TestDatabase.User(requestorId.Value, null) : null;
                    policy.Reviewers.Add(new ChangeReviewer(TestDatabase.User(2, null), 1));
                    changeManagement.PersistChangeManagementPolicy(database.Session, policy);
                    return policy;
                }
                Save("Other department", true, "Facilities", "High", null);
                Save("Disabled", false, "IT", null, null);
                Save("Other requestor", true, "IT", null, 2);
                Save("Case ignored", true, "it", "HIGH", 1);
                Save("Any IT", true, "IT", null, null);

                Assert.True(changeManagement.TryGetPolicy(database.Session, TestDatabase.MailServer, out ChangeManagementPolicy matched));
                Assert.Equal("Case ignored", matched.Name);
                // Priority Low rules out "Case ignored", whose HIGH is set, and "Any IT" has no
                // priority, so it matches.
                var lowPriority = new AssignmentTemplate { RequestorId = 1, Department = "IT", Priority = "Low" };
                Assert.True(changeManagement.TryGetPolicy(database.Session, lowPriority, out matched));
                Assert.Equal("Any IT", matched.Name);
                // On a false result the out policy is null.
                Assert.False(changeManagement.TryGetPolicy(database.Session, new Incident { Id = 7, Department = "Sales" }, out matched));
                Assert.Null(matched);
            }
        }

        [Fact]
        public void IncidentAssignmentsAndAssignmentTemplatesAreCheckedForPolicies()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                // Rows are inserted directly for incident template 9; only template 1 is in
                // Purchasing.
                database.Execute("insert into AssignmentTemplate (Id, IncidentTemplateId, Department) values (1, 9, 'Purchasing'), (2, 9, 'Sales')");
                ChangeManagementPolicy policy = changeManagement.BuildChangeManagementPolicy();
                (policy.Name, policy.Department) = ("Purchases", "Purchasing");
                policy.Reviewers.Add(new ChangeReviewer(TestDatabase.User(2, null), 1));
                changeManagement.PersistChangeManagementPolicy(database.Session, policy);

                // With false only work order 100 itself is checked, and IT is not Purchasing. The
                // out map comes back empty, not null.
                Assert.False(changeManagement.HasMatchingPolicies(database.Session, TestDatabase.MailServer, false, out ChangeManagementPoliciesByWorkOrder byWorkOrder));
                Assert.Empty(byWorkOrder);
                // With true the child work order 101 (parent 100, Purchasing) is checked as an
                // Assignment and becomes the map's key.
                Assert.True(changeManagement.HasMatchingPolicies(database.Session, TestDatabase.MailServer, true, out byWorkOrder));
                var match = Assert.Single(byWorkOrder);
                Assert.Equal((101, "Purchases"), (Assert.IsType<Assignment>(match.Key).Id, match.Value.Name));

                // Of template 9's two assignment templates only the Purchasing one matches.
                Assert.True(changeManagement.HasAssignmentsMatchingPolicies(database.Session, new IncidentTemplate { Id = 9 }, out byWorkOrder));
                Assert.Equal(1, Assert.IsType<AssignmentTemplate>(Assert.Single(byWorkOrder).Key).Id);
            }
        }
    }
}
