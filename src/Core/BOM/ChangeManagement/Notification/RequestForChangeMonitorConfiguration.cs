/*
 * Settings that RequestForChangeMonitor fills from the EnableNotifications and
 * MessageNotificationType parameters.
 */
using TrackIt.Core.ServiceManagement.HelpDesk.Monitoring;

namespace TrackIt.Core.BOM.ChangeManagement.Notification
{
    public class RequestForChangeMonitorConfiguration
    {
        public bool EnableNotifications { get; set; }

        public NotificationType MessageNotificationType { get; set; }
    }
}
