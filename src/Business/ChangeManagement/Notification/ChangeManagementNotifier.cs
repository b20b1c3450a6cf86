/*
 * Builds change-management e-mail from NotificationTemplate rows and writes it out as files
 * through an SmtpClient set to a pickup directory. There are two paths. An instance, built with a
 * session, a from address, an assignee flag, a policy and a request, sends the monitor's message
 * to people found through the work order's TASKS rows. The static manual paths read the from
 * address from RequestForChangeMonitor's e-mail configuration, load the policy by the request's
 * PolicyId, and address the request's reviewers. Both paths pass through BuildMessage for template
 * lookup and formatting, and through Deliver, which drops messages that have no recipients.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using TrackIt.Business.ChangeManagement.Tasks.Monitor;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.Admin.Email;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.DAO.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Business.ChangeManagement.Notification
{
    /// <summary>
    /// E-mail about requests for change, built from the NotificationTemplate rows and written to the
    /// pickup directory of the settings. In a template's subject and body, {0} is the request's id,
    /// {1} its work order's id, {2} its policy's name, {3} its status, {4} its due date ("none"
    /// without one) and {5} the full name of the reviewer a message is for (empty when it is for
    /// several people).
    /// </summary>
    public class ChangeManagementNotifier
    {
        private readonly DBSession _session;
        private readonly FromAddress _fromAddress;
        private readonly bool _notifyAssignee;
        private readonly ChangeManagementPolicy _policy;
        private readonly RequestForChange _requestForChange;

        /// <summary>
        /// All four references are asserted non-null here, so Notify can use them without checks.
        /// notifyAssignee decides only whether the assigned technician's query is added.
        /// </summary>
        public ChangeManagementNotifier(DBSession session, FromAddress fromAddress, bool notifyAssignee, ChangeManagementPolicy policy, RequestForChange requestForChange)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotNullObject("fromAddress", fromAddress);
            ValueUtility.AssertNotNullObject("policy", policy);
            ValueUtility.AssertNotNullObject("requestForChange", requestForChange);

            _session = session;
            _fromAddress = fromAddress;
            _notifyAssignee = notifyAssignee;
            _policy = policy;
            _requestForChange = requestForChange;
        }

        /// <summary>
        /// Tells the work order's assignment group, and its assigned technician when asked, of the
        /// request's state and due date.
        /// </summary>
        public void Notify()
        {
            // The recipient name is empty because this message goes to a group, not to one
            // reviewer.
            Message message = BuildMessage(_session, "RequestForChangeMonitorNotification", _fromAddress, _policy, _requestForChange, string.Empty);
            // Finds the e-mail of every user whose group matches a TASKS row for the work order.
            // @p0 is bound to the request's WorkOrderId below.
            string recipients = "select u.Email from TIUSER u join TASKS t on u.GroupId = t.GroupId where t.WOID = @p0";
            if (_notifyAssignee)
            {
                // UNION also removes duplicate rows between the group and the assignee results, so
                // an assignee who is in the group appears once.
                recipients += " union select u.Email from TIUSER u join TASKS t on u.USERID = t.USERID where t.WOID = @p0";
            }
            // Null or empty addresses are dropped. Distinct still matters without the union: two
            // TASKS rows for one work order sharing a group return each member's address twice.
            message.To.AddRange(_session.Read(recipients, r => r.GetString("Email"), _requestForChange.WorkOrderId)
                .Where(address => !ValueUtility.IsEmptyOrNullString(address)).Distinct());
            Deliver(message);
        }

        public static Message BuildReviewersManualEmailMessage(DBSession session, RequestForChange requestForChange)
        {
            ValueUtility.AssertNotNullObject("requestForChange", requestForChange);

            Message message = BuildManualMessage(session, "ReviewersManualNotification", requestForChange, string.Empty);
            // Reviewers with no user, no Email object or an empty address are skipped. Distinct
            // means a user who holds two decisions on the request gets one copy.
            message.To.AddRange(requestForChange.Decisions.Select(d => d.Reviewer).Where(IsEmailDefined).Select(r => r.Email.Address).Distinct());
            return message;
        }

        public static Message BuildReviewerManualEmailMessage(DBSession session, Decision decision)
        {
            ValueUtility.AssertNotNullObject("decision", decision);

            // The request is reloaded because a Decision carries only its request's id.
            RequestForChange requestForChange = RequestForChangeDAO.Instance().Retrieve(session, decision.RequestForChangeId);
            // The reviewer's full name fills placeholder {5}, which the group and all-reviewers
            // messages leave empty.
            Message message = BuildManualMessage(session, "ReviewerManualNotification", requestForChange, decision.DecisionReviewerFullName);
            if (IsEmailDefined(decision.Reviewer))
            {
                message.To.Add(decision.Reviewer.Email.Address);
            }
            return message;
        }

        public static void SendReviewersManualEmail(DBSession session, RequestForChange requestForChange)
        {
            Deliver(BuildReviewersManualEmailMessage(session, requestForChange));
        }

        public static void SendReviewerManualEmail(DBSession session, Decision decision)
        {
            Deliver(BuildReviewerManualEmailMessage(session, decision));
        }

        private static bool IsEmailDefined(User user)
        {
            return user != null && user.Email != null && !ValueUtility.IsEmptyOrNullString(user.Email.Address);
        }

        private static Message BuildManualMessage(DBSession session, string templateName, RequestForChange requestForChange, string recipientName)
        {
            // The sender comes from the static configuration, not from the caller.
            EmailNotificationsConfiguration configuration = RequestForChangeMonitor.EmailNotificationsConfiguration;
            // Loaded only to supply the policy name for placeholder {2}.
            ChangeManagementPolicy policy = ChangeManagementPolicyDAO.Instance().Retrieve(session, requestForChange.PolicyId);
            return BuildMessage(session, templateName, new FromAddress(configuration.FromAddress, configuration.FromAddressDisplayName), policy, requestForChange, recipientName);
        }

        private static Message BuildMessage(DBSession session, string templateName, FromAddress fromAddress, ChangeManagementPolicy policy,
                                            RequestForChange requestForChange, string recipientName)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // Single throws unless exactly one template row has this name, so a missing or
            // duplicated template stops the send.
            var template = session.Read("select Subject, Body from NotificationTemplate where Name = @p0",
                r => (Subject: r.GetString("Subject"), Body: r.GetString("Body")), templateName).Single();
            // The order of this array is the placeholder order. With six entries, a template that
            // uses {6} or higher makes string.Format throw a FormatException, and literal braces
            // in a template must be doubled.
            object[] values =
            {
                requestForChange.Id, requestForChange.WorkOrderId, policy.Name, requestForChange.Status,
                requestForChange.DueDate.HasValue ? requestForChange.DueDate.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "none", recipientName
            };
            return new Message { From = fromAddress, Subject = string.Format(template.Subject, values), Body = string.Format(template.Body, values) };
        }

        private static void Deliver(Message message)
        {
            // When no recipient is left, only a warning naming the subject is logged and nothing
            // is written.
            if (message.To.Count == 0)
            {
                Log.Warn(ChangeManagement.ServiceLoggingCategory, "No recipient has an e-mail address; not sent: " + message.Subject);
                return;
            }

            // Path.Combine keeps a relative setting under the program's folder, while an absolute
            // setting replaces the base directory entirely.
            string directory = Path.Combine(AppContext.BaseDirectory, RequestForChangeMonitor.EmailNotificationsConfiguration.PickupDirectory);
            // The pickup directory must exist for SmtpClient to write into it. CreateDirectory
            // does nothing when it already exists.
            Directory.CreateDirectory(directory);
            // The MailMessage and the SmtpClient are both disposed once the send returns.
            using (var mail = new MailMessage { From = new MailAddress(message.From.Address, message.From.DisplayName), Subject = message.Subject, Body = message.Body })
            using (var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = directory })
            {
                // All addresses go on one message, so every recipient sees the others in To.
                foreach (string address in message.To)
                {
                    mail.To.Add(address);
                }
                // With SpecifiedPickupDirectory, this writes one .eml file instead of contacting a
                // server.
                client.Send(mail);
            }
        }
    }
}
