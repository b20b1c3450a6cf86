/*
 * Checks how change management queries see requests for change. This covers whether a work order
 * is change controlled or has a pending request, lookups of requests and decisions with their
 * notes, not-found errors, and what reviewers can see. Each test applies a policy to the
 * MailServer work order, id 100, inside its own TestDatabase. It checks the results both before
 * and after cancelling.
 */
using System.Collections;
using TrackIt.Core.BOM.ChangeManagement;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void WorkOrderIsChangeControlledOnceItHasARequest()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                // Before any policy is applied there is no request, and the out value is null.
                Assert.False(changeManagement.IsChangeControlled(database.Session, TestDatabase.MailServer, out RequestForChange none));
                Assert.Null(none);

                RequestForChange applied = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer);

                Assert.True(changeManagement.HasPendingRequestForChange(database.Session, 100));
                // IsChangeControlled accepts either an id or a work order, and one overload also
                // returns the request it found.
                Assert.True(changeManagement.IsChangeControlled(database.Session, 100));
                Assert.True(changeManagement.IsChangeControlled(database.Session, TestDatabase.MailServer));
                Assert.True(changeManagement.IsChangeControlled(database.Session, 100, out RequestForChange found));
                Assert.Equal(applied.Id, found.Id);
                // Painting has no request, so it is not change controlled.
                Assert.False(changeManagement.IsChangeControlled(database.Session, TestDatabase.Painting));

                // A closed request still controls the work order, but is no longer pending.
                changeManagement.CancelRequestForChange(database.Session, applied);
                Assert.False(changeManagement.HasPendingRequestForChange(database.Session, 100));
                Assert.True(changeManagement.IsChangeControlled(database.Session, TestDatabase.MailServer, out found));
                // The request is still found, now with status Cancelled, so cancelling changes its
                // status rather than removing it.
                Assert.Equal(RequestForChangeStatus.Cancelled, found.Status);
            }
        }

        [Fact]
        public void RequestsAndDecisionsAreLookedUpWithTheirNotesNewestFirst()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                // Notes are added to the first decision below in this order: information request,
                // response, approval.
                RequestForChange applied = database.Apply(database.SavePolicy(2, 2, 3), TestDatabase.MailServer);
                int decisionId = applied.Decisions[0].Id;
                changeManagement.RequestInformation(database.Session, decisionId, 2, "Bob Reviewer", "Which maintenance window?");
                changeManagement.RespondToInformationRequest(database.Session, decisionId, "Ann Admin", "Sunday night.");
                changeManagement.ApproveRequestForChange(database.Session, decisionId, 2, "Bob Reviewer", "Fine by me.");

                Assert.Equal(applied.Id, changeManagement.GetRequestForChange(database.Session, applied.Id).Id);
                Decision decision = changeManagement.GetDecision(database.Session, decisionId);
                // Notes come back newest first, the reverse of the order in which they were added.
                Assert.Equal(new[] { "Fine by me.", "Sunday night.", "Which maintenance window?" }, decision.Notes.ConvertAll(n => n.NoteText));

                // Only work order 100 has a request, so of ids 100 and 102 exactly one request is
                // found.
                IList found = changeManagement.FindRequestForChangesByWorkOrderIdList(database.Session, new ArrayList { 100, 102 });
                Assert.Equal(applied.Id, Assert.IsType<RequestForChange>(Assert.Single(found)).Id);
            }
        }

        [Fact]
        public void UnknownRequestOrDecisionIsNotFound()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                Assert.Throws<RequestForChangeNotFoundException>(() => changeManagement.GetRequestForChange(database.Session, 999));
                // A work order with no request is not found either, just like the unknown id 999.
                Assert.Throws<RequestForChangeNotFoundException>(() => changeManagement.GetRequestForChange(database.Session, TestDatabase.Painting));
                Assert.Throws<DecisionNotFoundException>(() => changeManagement.GetDecision(database.Session, 999));
            }
        }

        [Fact]
        public void ReviewersSeeTheirDecisionsOnPendingRequests()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                RequestForChange applied = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer);

                // User 2 is a reviewer on a policy; user 5 is on none.
                Assert.True(changeManagement.IsChangeReviewerOnPolicy(database.Session, TestDatabase.User(2, "Bob Reviewer")));
                Assert.False(changeManagement.IsChangeReviewerOnPolicy(database.Session, TestDatabase.User(5, "Eve Tech")));
                // One decision is viewable: user 2's decision on the single pending request.
                Assert.Equal(1, changeManagement.GetViewableDecisionCountForReviewer(database.Session, 2));

                ApprovalWorkflowInfo info = Assert.Single(changeManagement.GetAllApprovalWorkflowInfos(database.Session));
                // The workflow info combines the request with its work order and the policy's
                // name, "IT changes", and carries the same due date.
                Assert.Equal((applied.Id, 100, "IT changes", RequestForChangeStatus.Pending, applied.DueDate),
                             (info.RequestForChangeId, info.WorkOrderId, info.PolicyName, info.Status, info.DueDate));

                changeManagement.CancelRequestForChange(database.Session, applied);
                // After cancelling, the decision no longer counts as viewable, so only decisions
                // on pending requests are counted.
                Assert.Equal(0, changeManagement.GetViewableDecisionCountForReviewer(database.Session, 2));
            }
        }
    }
}
