/*
 * Exercises how reviewer decisions move a decision and its request for change through their
 * statuses. Each test builds a fresh TestDatabase, saves an IT policy with a chosen number of
 * required approvals and ordered reviewers, and applies it to work order 100. It then drives
 * approve, reject, information, reassign and cancel calls by decision id. After each call it
 * re-reads state through GetDecision and GetRequestForChange rather than trusting the objects it
 * holds. The tests assume Decisions[i] belongs to the i-th reviewer id passed to SavePolicy.
 */
using System;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.Security;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class DecisionTests
    {
        /// <summary>
        /// Two approvals are required from three reviewers: after one approval the count is 1 of 2
        /// and the request stays Pending, and the second approval reaches 2 of 2 and settles it.
        /// </summary>
        [Fact]
        public void ApprovalsSettleTheRequestOnceTheyReachTheRequiredNumber()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                RequestForChange request = database.Apply(database.SavePolicy(2, 2, 3, 4), TestDatabase.MailServer);

                // This overload takes no note text, and the test expects no note to be stored even
                // though status, decider id and decision date are all set.
                changeManagement.ApproveRequestForChange(database.Session, request.Decisions[0].Id, 2, "Bob Reviewer");
                Decision first = changeManagement.GetDecision(database.Session, request.Decisions[0].Id);
                Assert.Equal((DecisionStatus.Approved, (int?)2), (first.Status, first.DecidedBy));
                Assert.NotNull(first.DecisionDate);
                Assert.Empty(first.Notes);
                Assert.Equal(RequestForChangeStatus.Pending, changeManagement.GetRequestForChange(database.Session, request.Id).Status);

                // The overload with a note stores exactly one note, credited to the name passed as
                // the decider.
                changeManagement.ApproveRequestForChange(database.Session, request.Decisions[1].Id, 3, "Cat Reviewer", "Fine by me");
                Decision second = changeManagement.GetDecision(database.Session, request.Decisions[1].Id);
                Assert.Equal(("Cat Reviewer", "Fine by me"), (Assert.Single(second.Notes).CreatedBy, second.Notes[0].NoteText));
                RequestForChange approved = changeManagement.GetRequestForChange(database.Session, request.Id);
                Assert.Equal(RequestForChangeStatus.Approved, approved.Status);
                Assert.NotNull(approved.ClosedDate);
            }
        }

        /// <summary>
        /// Three reviewers and two required approvals. After one rejection two reviewers can still
        /// approve, so 2 of 2 is reachable and the request stays Pending. After the second
        /// rejection only one can approve, 1 &lt; 2, so the request becomes Rejected.
        /// </summary>
        [Fact]
        public void RejectionsSettleTheRequestOnceTheRequiredNumberIsOutOfReach()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                RequestForChange request = database.Apply(database.SavePolicy(2, 2, 3, 4), TestDatabase.MailServer);

                changeManagement.RejectRequestForChange(database.Session, request.Decisions[0].Id, 2, "Bob Reviewer", "Too risky");
                Assert.Equal(DecisionStatus.Rejected, changeManagement.GetDecision(database.Session, request.Decisions[0].Id).Status);
                Assert.Equal(RequestForChangeStatus.Pending, changeManagement.GetRequestForChange(database.Session, request.Id).Status);

                changeManagement.RejectRequestForChange(database.Session, request.Decisions[1].Id, 3, "Cat Reviewer", "Agreed");
                Assert.Equal(RequestForChangeStatus.Rejected, changeManagement.GetRequestForChange(database.Session, request.Id).Status);

                // A rejection with an empty note is refused. The component reports it as
                // ChangeManagementException with the underlying ArgumentException as
                // InnerException, which is why the inner type is checked.
                var withoutNote = Assert.Throws<ChangeManagementException>(() => changeManagement.RejectRequestForChange(database.Session, request.Decisions[2].Id, 4, "Dan Reviewer", ""));
                Assert.IsType<ArgumentException>(withoutNote.InnerException);
            }
        }

        /// <summary>
        /// Asking for information parks the decision in InformationRequested, and the response
        /// returns it to Pending; each of the two steps adds one note.
        /// </summary>
        [Fact]
        public void InformationIsRequestedAndGivenWithNotes()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                int decisionId = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer).Decisions[0].Id;

                changeManagement.RequestInformation(database.Session, decisionId, 2, "Bob Reviewer", "Which disks?");
                Assert.Equal(DecisionStatus.InformationRequested, changeManagement.GetDecision(database.Session, decisionId).Status);
                changeManagement.RespondToInformationRequest(database.Session, decisionId, "Ann Admin", "The 4 TB ones");
                Decision decision = changeManagement.GetDecision(database.Session, decisionId);
                Assert.Equal(DecisionStatus.Pending, decision.Status);
                Assert.Equal(2, decision.Notes.Count);

                // A null note is refused for an information request, as an empty one is for a
                // rejection.
                Assert.Throws<ChangeManagementException>(() => changeManagement.RequestInformation(database.Session, decisionId, 2, "Bob Reviewer", null));
            }
        }

        [Fact]
        public void ReassignedDecisionGetsTheNewReviewerAndANoteByTheCaller()
        {
            // The operation is passed as granted so the reassignment passes the session's security
            // check. The note is expected under the session user's name, user 1, not under either
            // reviewer.
            using (var database = new TestDatabase(ChangeManagementSecurableOperations.ReassignDecisionReviewer))
            {
                int decisionId = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer).Decisions[0].Id;

                database.ChangeManagement.ReassignDecisionReviewer(database.Session, decisionId, TestDatabase.User(4, "Dan Reviewer"));

                Decision decision = database.ChangeManagement.GetDecision(database.Session, decisionId);
                Assert.Equal((4, "Dan Reviewer", DecisionStatus.Pending), (decision.Reviewer.Id, decision.DecisionReviewerFullName, decision.Status));
                DecisionNote note = Assert.Single(decision.Notes);
                Assert.Equal(("Ann Admin", "Reviewer reassigned from Bob Reviewer to Dan Reviewer."), (note.CreatedBy, note.NoteText));
            }
        }

        [Fact]
        public void ReassignmentNeedsTheGrantedOperation()
        {
            // No operations are granted here, so the same call must throw before any change: the
            // reviewer is still user 2 afterwards.
            using (var database = new TestDatabase())
            {
                int decisionId = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer).Decisions[0].Id;

                Assert.Throws<SecurityViolationException>(() => database.ChangeManagement.ReassignDecisionReviewer(database.Session, decisionId, TestDatabase.User(4, "Dan Reviewer")));
                Assert.Equal(2, database.ChangeManagement.GetDecision(database.Session, decisionId).Reviewer.Id);
            }
        }

        [Fact]
        public void CancelledRequestIsNotChangedByLaterDecisions()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                // One required approval means the approval below would settle the request as
                // Approved had it not been cancelled first.
                RequestForChange request = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer);

                changeManagement.CancelRequestForChange(database.Session, request);
                // The approval call itself does not throw on a cancelled request; the test only
                // expects the Cancelled status and closed date to survive it.
                changeManagement.ApproveRequestForChange(database.Session, request.Decisions[0].Id, 2, "Bob Reviewer");

                RequestForChange cancelled = changeManagement.GetRequestForChange(database.Session, request.Id);
                Assert.Equal(RequestForChangeStatus.Cancelled, cancelled.Status);
                Assert.NotNull(cancelled.ClosedDate);
            }
        }
    }
}
