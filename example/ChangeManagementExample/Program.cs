/*
 * Builds a fresh SQLite database from schema.sql plus two users and one work order, then drives
 * the change-management component through one request for change. It creates and saves a policy
 * with one reviewer, finds the policy for the work order and applies it, then approves the first
 * decision as the reviewer. It rereads the request to print its status and preview, and finally
 * runs a text search and prints the work orders it returns. The setup connection is closed before
 * the component's session opens its own connection on the same connection string, and OnInit
 * receives the same credentials the session uses.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using TrackIt.Business.ChangeManagement.ChangeManagementImpl;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;

namespace ChangeManagementExample
{
    /// <summary>
    /// A caller's part: makes a database from schema.sql at the path given, starts the component and
    /// walks one request for change through its life.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Without an argument the database file is example.db in the current directory.
            string path = args.Length > 0 ? args[0] : "example.db";
            // Removing any previous file makes every run start from an empty database; File.Delete
            // does not throw when the file is absent.
            File.Delete(path);
            string connectionString = "Data Source=" + path;
            using (var connection = new SqliteConnection(connectionString))
            using (SqliteCommand command = connection.CreateCommand())
            {
                connection.Open();
                // Users and work orders belong to the rest of the help desk; here they are made by hand.
                command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))
                    + "insert into TIUSER (USERID, FullName, Email, GroupId) values (1, 'Ann Admin', 'ann@localhost', 1), (2, 'Rob Reviewer', 'rob@localhost', 1);"
                    + "insert into TASKS (WOID, Summary, USERID, GroupId, Department) values (100, 'Replace the mail server', 1, 1, 'IT');";
                // The schema script and both inserts share one command text, and the provider runs
                // the statements one after another.
                command.ExecuteNonQuery();
            }

            var credentials = new SecurityCredentials(1, "Ann Admin");
            using (var changeManagement = new ChangeManagementLocal())
            using (var session = new DBSession(credentials, connectionString))
            {
                changeManagement.OnInit(credentials);

                ChangeManagementPolicy policy = changeManagement.BuildChangeManagementPolicy();
                policy.Name = "IT changes";
                policy.Department = "IT";
                policy.TimeToApprovalDays = 1;
                policy.Reviewers.Add(new ChangeReviewer(new User { Id = 2, FullName = "Rob Reviewer" }, 1));
                changeManagement.PersistChangeManagementPolicy(session, policy);

                var workOrder = new Incident { Id = 100, Department = "IT" };
                // The boolean result is not checked; matchingPolicy goes straight to ApplyPolicy.
                changeManagement.TryGetPolicy(session, workOrder, out ChangeManagementPolicy matchingPolicy);
                changeManagement.ApplyPolicy(session, workOrder, matchingPolicy);

                RequestForChange requestForChange = changeManagement.GetRequestForChange(session, workOrder);
                // Index 0 assumes the request already holds at least one decision; the approval is
                // recorded as user 2 with a note.
                changeManagement.ApproveRequestForChange(session, requestForChange.Decisions[0].Id, 2, "Rob Reviewer", "Go ahead.");
                // Reading the request again by its id picks up the status stored after the
                // approval rather than the object fetched before it.
                requestForChange = changeManagement.GetRequestForChange(session, requestForChange.Id);
                Console.WriteLine("Request for change " + requestForChange.Id + " on work order " + requestForChange.WorkOrderId + ": " + requestForChange.Status);
                Console.WriteLine(changeManagement.GetRequestForChangePreview(session, requestForChange.Id));

                SearchHandler searchHandler = changeManagement.SearchChangeManagement(session, "mail server");
                using (Search search = SearchFactory.GetInstance(credentials))
                {
                    search.Run(session, searchHandler);
                }
                foreach (DataRow row in changeManagement.GetChangeManagementSearchResults(session, searchHandler).Tables[0].Rows)
                {
                    Console.WriteLine("Search \"mail server\" found work order " + row["WOID"] + ": " + row["Summary"]);
                }
            }
        }
    }
}
