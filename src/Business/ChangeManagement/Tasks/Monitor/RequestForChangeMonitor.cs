/*
 * Holds the monitor's and the e-mail settings, read once from the RequestForChangeMonitor and
 * EmailNotifications configuration sections when the type is first used. ChangeManagementNotifier
 * reads the e-mail part. Run executes the policy of each overdue request through a rules engine,
 * with Monitoring as the reason.
 */
using System;
using TrackIt.Core.BOM.Admin.Email;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.ChangeManagement.Notification;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.Configuration;
using TrackIt.Core.DAO.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Rules;
using TrackIt.Core.ServiceManagement.HelpDesk.Monitoring;
using TrackIt.Utility.Common;

namespace TrackIt.Business.ChangeManagement.Tasks.Monitor
{
    /// <summary>
    /// Watches pending requests for change: a pass executes the policy of every request that is
    /// overdue and not yet monitored, so that its context authority notifies and stamps it.
    /// </summary>
    public static class RequestForChangeMonitor
    {
        /// <summary>
        /// The initializer runs on first use of the class. A missing section or parameter, or a
        /// value that fails to parse, throws there and leaves the type unusable. The setters let
        /// callers replace the values afterwards.
        /// </summary>
        public static RequestForChangeMonitorConfiguration RequestForChangeMonitorConfiguration { get; set; } = ReadMonitorConfiguration();

        public static EmailNotificationsConfiguration EmailNotificationsConfiguration { get; set; } = ReadEmailNotificationsConfiguration();

        public static void Run(DBSession session)
        {
            ValueUtility.AssertNotNullObject("session", session);

            // The local DateTime.Now at the start of the pass is the cutoff handed to the DAO.
            foreach (RequestForChange requestForChange in RequestForChangeDAO.Instance().FindOverdueRequestForChanges(session, DateTime.Now))
            {
                ChangeManagementPolicy policy = ChangeManagementPolicyDAO.Instance().Retrieve(session, requestForChange.PolicyId);
                // A new Rules instance is made and disposed for each request.
                using (Rules rules = RulesFactory.GetInstance(session.Credentials))
                {
                    rules.ExecutePolicy(policy, new ChangeManagementRuleArgs(session, ExecutionReason.Monitoring, requestForChange));
                }
            }
        }

        private static RequestForChangeMonitorConfiguration ReadMonitorConfiguration()
        {
            ConfigurationSection section = ConfigurationManager.GetSection("RequestForChangeMonitor");
            return new RequestForChangeMonitorConfiguration
            {
                EnableNotifications = bool.Parse(section.GetParameter("EnableNotifications").GetAttribute("Value").Value),
                MessageNotificationType = Enum.Parse<NotificationType>(section.GetParameter("MessageNotificationType").GetAttribute("Value").Value)
            };
        }

        private static EmailNotificationsConfiguration ReadEmailNotificationsConfiguration()
        {
            ConfigurationSection section = ConfigurationManager.GetSection("EmailNotifications");
            return new EmailNotificationsConfiguration
            {
                FromAddress = section.GetParameter("FromAddress").GetAttribute("Value").Value,
                FromAddressDisplayName = section.GetParameter("FromAddressDisplayName").GetAttribute("Value").Value,
                PickupDirectory = section.GetParameter("PickupDirectory").GetAttribute("Value").Value
            };
        }
    }
}
