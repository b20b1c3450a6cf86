/*
 * Fixture that gives each test its own SQLite database file and a started component. The
 * constructor runs schema.sql followed by the seed rows in one batch. It builds credentials for
 * user 1 with any operations the test grants, opens a DBSession on the file, and calls OnInit on a
 * new ChangeManagementLocal. SavePolicy and Apply are the usual way tests get a policy and a
 * request for change. Dispose releases the component and session, clears pooled connections, then
 * deletes the file.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using TrackIt.Business.ChangeManagement.ChangeManagementImpl;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using Xunit;

// The component's creation strategy, its settings and the monitor's settings are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackIt.Business.ChangeManagement.Tests
{
    /// <summary>
    /// A new database made from schema.sql, with help-desk rows that the component only reads, and the
    /// component started for Ann Admin (user 1) as its callers start it.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        // Group 10: Ann, Bob; group 20: Cat, Dan (no address). Eve is the technician of work order 100.
        private const string Seed = @"
            insert into TIUSER (USERID, FullName, Email, GroupId) values
                (1, 'Ann Admin', 'ann@example.test', 10), (2, 'Bob Reviewer', 'bob@example.test', 10),
                (3, 'Cat Reviewer', 'cat@example.test', 20), (4, 'Dan Reviewer', null, 20), (5, 'Eve Tech', 'eve@example.test', 30);
            insert into WORKSTAT (WS_NUM, Name) values (1, 'MAILSRV01'), (2, 'PRINTER07');
            insert into WorkOrderStatus (WorkOrderStatusId, Name) values (1, 'Open'), (2, 'Waiting');
            insert into TASKS (WOID, ParentWOID, Summary, WS_NUM, USERID, GroupId, WorkOrderStatusId, RequestorId, Department, Priority) values
                (100, null, 'Replace the mail server', 1, 5, 10, 1, 1, 'IT', 'High'),
                (101, 100, 'Order the disks', null, 5, 10, 1, 1, 'Purchasing', 'High'),
                (102, null, 'Paint the office', 2, 3, 20, 2, 2, 'Facilities', 'Low');
            insert into TaskNote (TaskNoteId, WOID, Note) values (1, 100, 'Disk failing on the server');";

        /// <summary>
        /// A Guid in the name keeps each test's file separate.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "changemanagement-" + Guid.NewGuid() + ".db");

        public TestDatabase(params string[] grantedOperations)
        {
            // schema.sql is read from the test output directory. Schema and seed go in one command
            // text, which Execute runs as a single batch.
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")) + Seed);
            // Operations passed by the test are granted to user 1; with none, secured calls such
            // as reassignment are refused.
            Credentials = new SecurityCredentials(1, "Ann Admin", grantedOperations);
            Session = new DBSession(Credentials, ConnectionString);
            ChangeManagement = new ChangeManagementLocal();
            // The component must be started before any of its calls, as LifecycleTests shows with
            // Dispose and bad credentials.
            ChangeManagement.OnInit(Credentials);
        }

        public string ConnectionString
        {
            get { return "Data Source=" + _path; }
        }

        public SecurityCredentials Credentials { get; }

        public DBSession Session { get; }

        public ChangeManagementLocal ChangeManagement { get; }

        public static WorkOrder MailServer
        {
            // Mirrors seed row 100 (requestor 1, IT, High), the values policies are matched on. A
            // new object is built on each get.
            get { return new Incident { Id = 100, RequestorId = 1, Department = "IT", Priority = "High" }; }
        }

        public static WorkOrder Painting
        {
            // Mirrors seed row 102, which no IT policy's department matches.
            get { return new Incident { Id = 102, RequestorId = 2, Department = "Facilities", Priority = "Low" }; }
        }

        /// <summary>
        /// Callers usually pass a null name and rely on the component to fill it from the user
        /// table.
        /// </summary>
        public static User User(int id, string fullName)
        {
            return new User { Id = id, FullName = fullName };
        }

        public void Execute(string sql)
        {
            // Each call opens its own connection, separate from Session, so changes are committed
            // before the component reads them.
            using (var connection = new SqliteConnection(ConnectionString))
            using (SqliteCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A saved IT policy whose reviewers are the given users, in that order.
        /// </summary>
        public ChangeManagementPolicy SavePolicy(int requiredApprovals, params int[] reviewerIds)
        {
            // Starts from the built defaults, then sets a department so the policy is not refused
            // as global.
            ChangeManagementPolicy policy = ChangeManagement.BuildChangeManagementPolicy();
            policy.Name = "IT changes";
            policy.Department = "IT";
            policy.TimeToApprovalDays = 1;
            policy.RequiredNumberOfApprovals = requiredApprovals;
            for (int i = 0; i < reviewerIds.Length; i++)
            {
                // Reviewer order is the position plus one, so the first id passed gets order 1.
                policy.Reviewers.Add(new ChangeReviewer(User(reviewerIds[i], null), i + 1));
            }
            ChangeManagement.PersistChangeManagementPolicy(Session, policy);
            return policy;
        }

        public RequestForChange Apply(ChangeManagementPolicy policy, WorkOrder workOrder)
        {
            // ApplyPolicy creates the request, and it is then read back by work order to get its
            // id and decisions.
            ChangeManagement.ApplyPolicy(Session, workOrder, policy);
            return ChangeManagement.GetRequestForChange(Session, workOrder);
        }

        public void Dispose()
        {
            // Component and session are released before the file, since either may hold it open.
            ChangeManagement.Dispose();
            Session.Dispose();
            // Pooled SQLite connections can keep the file open, so they are cleared before the
            // delete.
            SqliteConnection.ClearAllPools();
            File.Delete(_path);
        }
    }
}
