/*
 * Tests outgoing mail: manual reviewer messages and the overdue notices sent by
 * RequestForChangeMonitor. The constructor points the monitor's static mail settings at a pickup
 * directory that is unique to the instance. Delivered messages land there as .eml files,
 * DeliveredTo reads back their To headers, and Dispose deletes the directory. xUnit makes a new
 * instance for each test, so each test gets its own directory. Because the settings are static,
 * tests cannot run in parallel, which TestDatabase's assembly attribute ensures.
 */
using System;
using System.IO;
using System.Linq;
using TrackIt.Business.ChangeManagement.Tasks.Monitor;
using TrackIt.Core.BOM.Admin.Email;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.ChangeManagement.Notification;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.ServiceManagement.HelpDesk.Monitoring;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public sealed class NotificationTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps the directory apart from other runs; the Exists checks below allow for it
        /// never being created when nothing was sent.
        /// </summary>
        private readonly string _pickupDirectory = Path.Combine(Path.GetTempPath(), "changemanagement-mail-" + Guid.NewGuid());

        public NotificationTests()
        {
            // Static setting shared by the whole process; the last constructor to run decides
            // where mail goes.
            RequestForChangeMonitor.EmailNotificationsConfiguration = new EmailNotificationsConfiguration
            {
                FromAddress = "helpdesk@example.test", FromAddressDisplayName = "Help Desk", PickupDirectory = _pickupDirectory
            };
        }

        public void Dispose()
        {
            if (Directory.Exists(_pickupDirectory))
            {
                Directory.Delete(_pickupDirectory, true);
            }
        }

        /// <summary>
        /// The To header of every message delivered so far, one per message.
        /// </summary>
        private string[] DeliveredTo()
        {
            // Takes the first line starting with "To: " from each file; a file without such a line
            // would make First throw. A missing directory yields an empty array.
            return Directory.Exists(_pickupDirectory)
                ? Directory.GetFiles(_pickupDirectory, "*.eml").Select(f => File.ReadLines(f).First(l => l.StartsWith("To: "))).ToArray()
                : new string[0];
        }

        [Fact]
        public void ManualMessagesGoToReviewersWithAnAddress()
        {
            using (var database = new TestDatabase())
            {
                var changeManagement = database.ChangeManagement;
                // User 4 is a reviewer but has no email address in the seed, so the expectations
                // below never include them.
                RequestForChange request = database.Apply(database.SavePolicy(1, 2, 3, 4), TestDatabase.MailServer);

                // A null decision targets every reviewer who has an address (users 2 and 3, in
                // reviewer order), and the subject carries the request id.
                Message toAll = changeManagement.BuildManualNotificationMessageFromTemplate(database.Session, request, null);
                Assert.Equal(new[] { "bob@example.test", "cat@example.test" }, toAll.To);
                Assert.Equal(("helpdesk@example.test", "Request for change " + request.Id + " awaits your decision"), (toAll.From.Address, toAll.Subject));
                Assert.Contains("Work order 100 needs approval under the policy IT changes", toAll.Body);

                // Passing a decision narrows the message to that decision's reviewer, and the body
                // opens with their full name.
                Message toOne = changeManagement.BuildManualNotificationMessageFromTemplate(database.Session, request, request.Decisions[1]);
                Assert.Equal("cat@example.test", Assert.Single(toOne.To));
                Assert.StartsWith("Cat Reviewer, work order 100", toOne.Body);
            }
        }

        [Fact]
        public void ManualMessagesAreDeliveredToThePickupDirectory()
        {
            using (var database = new TestDatabase())
            {
                RequestForChange request = database.Apply(database.SavePolicy(1, 2, 3), TestDatabase.MailServer);

                database.ChangeManagement.SendReviewersManualEmail(database.Session, request.Id);
                database.ChangeManagement.SendReviewerManualEmail(database.Session, request.Decisions[0].Id);

                // One message went to both reviewers and one to Decisions[0]'s reviewer alone.
                // Sorting by header length makes the check independent of the order files are
                // listed in.
                Assert.Equal(new[] { "To: bob@example.test", "To: bob@example.test, cat@example.test" }, DeliveredTo().OrderBy(t => t.Length));
            }
        }

        /// <summary>
        /// Work order 100 belongs to group 10 (users 1 and 2) and its technician is user 5. Only
        /// the AndAssignee type adds the technician; the other two types expect the group's
        /// recipients.
        /// </summary>
        [Theory]
        [InlineData(NotificationType.AssignmentGroup, "To: ann@example.test, bob@example.test")]
        [InlineData(NotificationType.AssignmentGroupAndAssignee, "To: ann@example.test, bob@example.test, eve@example.test")]
        [InlineData(NotificationType.PredefinedList, "To: ann@example.test, bob@example.test")]
        public void MonitorTellsOfAnOverdueRequestOnceAndStampsIt(NotificationType notificationType, string expectedTo)
        {
            using (var database = new TestDatabase())
            {
                // Static monitor setting, replaced by each test that uses the monitor.
                RequestForChangeMonitor.RequestForChangeMonitorConfiguration = new RequestForChangeMonitorConfiguration { EnableNotifications = true, MessageNotificationType = notificationType };
                RequestForChange request = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer);
                // A second request exists on work order 102, but it keeps its own due date, and
                // the test expects no message for it.
                database.Apply(database.SavePolicy(1, 3), TestDatabase.Painting);
                // Moves only work order 100's request into the past, so it is the one the monitor
                // finds overdue.
                database.Execute("update RequestForChange set DueDate = '2020-01-01 09:00:00' where WOID = 100");

                RequestForChangeMonitor.Run(database.Session);
                // A second run must not send again: exactly one file is expected, and the request
                // carries a LastMonitoredDate afterwards.
                RequestForChangeMonitor.Run(database.Session);

                Assert.Equal(expectedTo, Assert.Single(DeliveredTo()));
                Assert.NotNull(database.ChangeManagement.GetRequestForChange(database.Session, request.Id).LastMonitoredDate);
            }
        }

        [Fact]
        public void MonitorWithNotificationsOffStillStampsTheRequest()
        {
            using (var database = new TestDatabase())
            {
                RequestForChangeMonitor.RequestForChangeMonitorConfiguration = new RequestForChangeMonitorConfiguration { EnableNotifications = false };
                RequestForChange request = database.Apply(database.SavePolicy(1, 2), TestDatabase.MailServer);
                // No where clause, so every request is overdue, yet with notifications off nothing
                // reaches the pickup directory.
                database.Execute("update RequestForChange set DueDate = '2020-01-01 09:00:00'");

                RequestForChangeMonitor.Run(database.Session);

                Assert.Empty(DeliveredTo());
                Assert.NotNull(database.ChangeManagement.GetRequestForChange(database.Session, request.Id).LastMonitoredDate);
            }
        }
    }
}
