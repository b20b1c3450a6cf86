/*
 * Tests change-request search and the two previews. Found builds a search handler for the terms,
 * runs it through a Search instance from SearchFactory, and reads the WOID column of the
 * vTASKS_ChangeRequest result table. Search matches text from the linked work order, such as its
 * note, workstation, technician, status and summary. The previews render a request as HTML and a
 * policy as plain text lines.
 */
using System;
using System.Data;
using System.Linq;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.Search;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class SearchAndPreviewTests
    {
        [Fact]
        public void SearchFindsChangeRequestsThroughTheirWorkOrdersNewestFirst()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer);
                database.Apply(database.SavePolicy(1, 2), TestDatabase.Painting);
                // The handler must be run by the Search instance before
                // GetChangeManagementSearchResults can return its rows.
                int[] Found(string terms)
                {
                    SearchHandler handler = changeManagement.SearchChangeManagement(database.Session, terms);
                    using (Search search = SearchFactory.GetInstance(database.Credentials))
                    {
                        search.Run(database.Session, handler);
                    }
                    DataTable rows = changeManagement.GetChangeManagementSearchResults(database.Session, handler).Tables["vTASKS_ChangeRequest"];
                    return rows.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["WOID"])).ToArray();
                }

                // "failing" is only in work order 100's note. "mailsrv" matches its workstation
                // name despite the case difference. "Cat Rev" is part of 102's technician's name,
                // and "Waiting" is 102's status. "the" is in both summaries, with the later
                // request 102 first.
                Assert.Equal(new[] { 100 }, Found("failing"));
                Assert.Equal(new[] { 100 }, Found("mailsrv"));
                Assert.Equal(new[] { 102 }, Found("Cat Rev"));
                Assert.Equal(new[] { 102 }, Found("Waiting"));
                Assert.Equal(new[] { 102, 100 }, Found("the"));
                Assert.Empty(Found("nothing like this"));
            }
        }

        [Fact]
        public void RequestPreviewShowsItsFieldsWorkOrderAndPolicy()
        {
            using (var database = new TestDatabase())
            {
                RequestForChange request = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer);

                // The HTML carries the request id in its heading and table cells for the work
                // order summary, the policy name and the status.
                string html = database.ChangeManagement.GetRequestForChangePreview(database.Session, request.Id);

                Assert.Contains("<h2>Request for change " + request.Id + "</h2>", html);
                Assert.Contains("<td>Replace the mail server</td>", html);
                Assert.Contains("<td>IT changes</td>", html);
                Assert.Contains("<td>Pending</td>", html);
            }
        }

        [Fact]
        public void PolicyPreviewListsItsSettingsAndReviewersInOrder()
        {
            using (var database = new TestDatabase())
            {
                // Saved with reviewers 3 then 2, then changed and persisted again to add
                // instructions and hours.
                ChangeManagementPolicy policy = database.SavePolicy(2, 3, 2);
                policy.Instructions = "Check the backup first.";
                policy.TimeToApprovalHours = 4;
                database.ChangeManagement.PersistChangeManagementPolicy(database.Session, policy);

                string preview = database.ChangeManagement.GetChangeManagementPolicyPreview(database.ChangeManagement.GetChangeManagementPolicy(database.Session, policy.Id));

                // Days (1, from SavePolicy) and hours (4) combine on one line, and reviewers keep
                // order 3 then 2. Newlines are normalized so the comparison holds on any platform.
                Assert.Equal(string.Join("\n", "Policy: IT changes", "Time to approval: 1 days 4 hours", "Instructions: Check the backup first.",
                                         "Reviewers:", "Cat Reviewer", "Bob Reviewer", "Required approvals: 2"), preview.Replace(Environment.NewLine, "\n"));
                // A null policy yields an empty string rather than an exception.
                Assert.Equal(string.Empty, database.ChangeManagement.GetChangeManagementPolicyPreview(null));
            }
        }
    }
}
