/*
 * Checks that applying a change management policy to a work order stores a pending request with
 * its due date and its reviewer decisions. It also checks that help desk time arithmetic skips
 * closed hours when asked to. Each test works in its own TestDatabase, which is disposed at the
 * end.
 */
using System;
using System.Linq;
using TrackIt.Business.HelpDesk;
using TrackIt.Core.BOM.ChangeManagement;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class ApplyPolicyTests
    {
        [Fact]
        public void ApplyingAPolicyStoresAPendingRequestWithOneDecisionPerReviewerInOrder()
        {
            using (var database = new TestDatabase())
            {
                ChangeManagementPolicy policy = database.ChangeManagement.BuildChangeManagementPolicy();
                (policy.Name, policy.Department, policy.TimeToApprovalDays, policy.TimeToApprovalHours, policy.RequiredNumberOfApprovals) = ("IT", "IT", 1, 2, 2);
                // User 3 is added with order 2 before user 2 with order 1, and the decisions come
                // back sorted by that number, not in the order they were added.
                policy.Reviewers.Add(new ChangeReviewer(TestDatabase.User(3, null), 2));
                policy.Reviewers.Add(new ChangeReviewer(TestDatabase.User(2, null), 1));
                database.ChangeManagement.PersistChangeManagementPolicy(database.Session, policy);
                // The start is one second early because stored dates lose their fraction of a
                // second, so CreatedDate can read back slightly earlier than the moment the policy
                // was applied.
                DateTime before = DateTime.Now.AddSeconds(-1);

                RequestForChange request = database.Apply(policy, TestDatabase.MailServer);

                Assert.Equal((100, policy.Id, RequestForChangeStatus.Pending, 2), (request.WorkOrderId, request.PolicyId, request.Status, request.RequiredNumberOfApprovals));
                Assert.InRange(request.CreatedDate, before, DateTime.Now);
                // The due date is the created time plus TimeToApprovalDays 1 and
                // TimeToApprovalHours 2, which is 26 hours later.
                Assert.Equal(request.CreatedDate.AddDays(1).AddHours(2), request.DueDate);
                Assert.Equal(new[] { "Bob Reviewer", "Cat Reviewer" }, request.Decisions.Select(d => d.DecisionReviewerFullName));
                Assert.All(request.Decisions, d => Assert.Equal(DecisionStatus.Pending, d.Status));

                // Applying the same policy to the same work order a second time fails, with an
                // ArgumentException as the inner cause.
                var again = Assert.Throws<ChangeManagementException>(() => database.ChangeManagement.ApplyPolicy(database.Session, TestDatabase.MailServer, policy));
                Assert.IsType<ArgumentException>(again.InnerException);
            }
        }

        [Fact]
        public void PolicyWithoutTimeToApprovalSetsNoDueDate()
        {
            using (var database = new TestDatabase())
            {
                ChangeManagementPolicy policy = database.SavePolicy(1, 2);
                // With TimeToApprovalDays set to zero, the request gets no due date.
                policy.TimeToApprovalDays = 0;
                database.ChangeManagement.PersistChangeManagementPolicy(database.Session, policy);

                Assert.Null(database.Apply(policy, TestDatabase.MailServer).DueDate);
            }
        }

        [Fact]
        public void OperatingHoursCountOnlyOpenTime()
        {
            using (var database = new TestDatabase())
            using (HelpDesk.HelpDesk helpDesk = HelpDeskFactory.GetInstance(database.Credentials))
            {
                // A Friday at 16:00.
                var friday = new DateTime(2026, 12, 11, 16, 0, 0);
                DateTime Add(DateTime start, int days, int hours, bool obey) => helpDesk.AddTimeToDateTime(database.Session, start, days, hours, 0, obey);

                // No hours defined: time counts as without them.
                Assert.Equal(friday.AddHours(4), Add(friday, 0, 4, true));

                // Days 1 to 5 are open from 09:00 to 17:00. Days 0 and 6 get no rows, so the
                // weekend is closed, as the results below show.
                database.Execute("insert into OperatingHours (DayOfWeek, OpenTime, CloseTime) values (1, '09:00', '17:00'), (2, '09:00', '17:00'), "
                                 + "(3, '09:00', '17:00'), (4, '09:00', '17:00'), (5, '09:00', '17:00')");
                // Without obeying hours, time is added plainly: Friday 16:00 plus one day and four
                // hours is Saturday 20:00.
                Assert.Equal(friday.AddDays(1).AddHours(4), Add(friday, 1, 4, false));
                // One open hour is left on Friday, then Monday 09:00 plus the remaining three
                // hours gives Monday 12:00.
                Assert.Equal(new DateTime(2026, 12, 14, 12, 0, 0), Add(friday, 0, 4, true));
                // One day from Friday 16:00 lands on the next open day at the same time, which is
                // Monday 16:00.
                Assert.Equal(new DateTime(2026, 12, 14, 16, 0, 0), Add(friday, 1, 0, true));
                // Starting on a closed Saturday, counting begins at Monday 09:00, so one hour
                // gives 10:00.
                Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), Add(friday.AddDays(1), 0, 1, true));
            }
        }
    }
}
