/*
 * Applies change-management rules policies in two ways, chosen by the execution reason on the rule
 * arguments. On initial application it stamps a creation time, derives an approval due date from
 * the policy, and stores a new request for change built from the work order. On monitoring it
 * optionally sends notifications about an existing request for change, using the monitor's
 * notification and e-mail settings, and then records when the request was last monitored. The help
 * desk is used only to add the policy's approval time to the creation date.
 */
using System;
using TrackIt.Business.Administration;
using TrackIt.Business.ChangeManagement.Notification;
using TrackIt.Business.ChangeManagement.Tasks.Monitor;
using TrackIt.Business.HelpDesk;
using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Admin.Email;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.ChangeManagement.Notification;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DAO;
using TrackIt.Core.DAO.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Rules;
using TrackIt.Core.ServiceManagement.HelpDesk.Monitoring;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Business.ChangeManagement.ChangeManagementImpl
{
	public class ChangeManagementContextAuthority : ContextAuthority
	{
		/// <summary>
		/// Passed to the base class as the context name, so every instance of this authority
		/// registers under this one string.
		/// </summary>
		public const string ChangeManagementContext = "ChangeManagement";

		public ChangeManagementContextAuthority(SecurityCredentials credentials) : base(ChangeManagementContext, credentials) { }

		/// <summary>
		/// Both arguments must be non-null; otherwise it throws NotSupportedException for
		/// context-specific or unknown reasons, and returns a Success result only when neither
		/// helper throws.
		/// </summary>
		public override ExecutionResult ExecutePolicy(RulesPolicy policy, RuleArgs ruleArgs)
		{
			ValueUtility.AssertNotNullObject("policy", policy);
			ValueUtility.AssertNotNullObject("ruleArgs", ruleArgs);

			DBSession dbSession = ruleArgs.DBSession;
			// The casts run before the switch, so arguments that are not change-management types
			// throw InvalidCastException even for a reason that is rejected later.
			ChangeManagementPolicy changeManagementPolicy = (ChangeManagementPolicy)policy;
			ChangeManagementRuleArgs changeManagementRuleArgs = (ChangeManagementRuleArgs)ruleArgs;

			switch (ruleArgs.ExecutionReason)
			{
				case ExecutionReason.ContextSpecific:
					throw new NotSupportedException("ExecutionReason.ContextSpecific is not supported.");
				case ExecutionReason.InitialPolicyApplication:
					WorkOrder workOrder = changeManagementRuleArgs.WorkOrder;
					ExecuteInitialPolicyApplication(dbSession, changeManagementPolicy, workOrder);
					break;
				case ExecutionReason.Monitoring:
					var requestForChange = changeManagementRuleArgs.RequestForChange;
					ExecuteMonitoring(dbSession, changeManagementPolicy, requestForChange);
					break;
				default:
					throw new NotSupportedException("Unknown ExecutionReason.");
			}

			return new ExecutionResult(
							policy.Name,
							policy.Id,
							ExecutionResultType.Success,
							true,
							true);
		}

		/// <summary>
		/// Sends notifications only when the monitor configuration enables them, then stamps the
		/// last-monitored date in either case.
		/// </summary>
		private void ExecuteMonitoring(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy, RequestForChange requestForChange)
		{
			var monitorConfiguration = RequestForChangeMonitor.RequestForChangeMonitorConfiguration;

			if (!monitorConfiguration.EnableNotifications)
				Log.Debug("Notifications disabled in HelpDesk configuration.");
			else
			{
				bool notifyAssigneeAssignmentGroup;
				// An unrecognised notification type throws here, before any sender address or
				// notifier is built, and the last-monitored date is then left unchanged.
				switch (monitorConfiguration.MessageNotificationType)
				{
					case NotificationType.AssignmentGroup:
					// The notifier keeps no list of its own, so a predefined list tells the assignment group.
					case NotificationType.PredefinedList:
						notifyAssigneeAssignmentGroup = false;
						break;
					case NotificationType.AssignmentGroupAndAssignee:
						notifyAssigneeAssignmentGroup = true;
						break;
					default:
						throw new NotSupportedException("Unknown NotificationType.");
				}

				EmailNotificationsConfiguration emailConfiguration = RequestForChangeMonitor.EmailNotificationsConfiguration;

				FromAddress fromAddress = new FromAddress(emailConfiguration.FromAddress, emailConfiguration.FromAddressDisplayName);

				var notifier = new ChangeManagementNotifier(dbSession, fromAddress, notifyAssigneeAssignmentGroup, changeManagementPolicy, requestForChange);
				notifier.Notify();
			}

			// If Notify throws, this line is not reached. Unlike creation, which uses ServerLocal,
			// this stamp is tagged Local.
			requestForChange.SetLastMonitoredDate(DateTime.Now, DateTimeType.Local);
		}

		/// <summary>
		/// Uses a single creation time both to compute the due date and to build the stored record,
		/// so the deadline is counted from the record's own creation date.
		/// </summary>
		private void ExecuteInitialPolicyApplication(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy, WorkOrder workOrder)
		{
			DateTime createDate;
			using (DataAccess dataAccess = DataAccessFactory.GetInstance())
			{
				// The current time goes through the data access layer's stored-date conversion and
				// back to local time, and the data access object is disposed right after.
				createDate = dataAccess.ToStoredDateTime(DateUtility.ConvertNullableDateTime(DateTime.Now)).ToLocalTime();
			}

			DateTime? dueDate = CalculateDueDate(dbSession, createDate, changeManagementPolicy);

			var rfc = RequestForChange.BuildRequestForChange(changeManagementPolicy,
				workOrder, createDate, DateTimeType.ServerLocal, dueDate, DateTimeType.ServerLocal);

			RequestForChangeDAO.Instance().Create(dbSession, rfc);
		}

		/// <summary>
		/// Returns null, meaning no approval deadline, only when both days and hours are zero. For
		/// example, 2 days and 0 hours still goes to the help desk calculation.
		/// </summary>
		private DateTime? CalculateDueDate(DBSession dbSession, DateTime serverLocalCreatedDate, ChangeManagementPolicy changeManagementPolicy)
		{
			DateTime? dueDate = null;

			if (changeManagementPolicy.TimeToApprovalDays == 0 && changeManagementPolicy.TimeToApprovalHours == 0)
				dueDate = null;
			else
			{
				// The help desk is opened with the session's credentials and disposed as soon as
				// the date is computed.
				using (HelpDesk.HelpDesk helpDesk = HelpDeskFactory.GetInstance(dbSession.Credentials))
				{
					// Days and hours are added through the help desk so that, when the policy
					// obeys operating hours, the deadline counts only working time; for example, 0
					// days and 4 hours from 4 PM with a 9-to-5 schedule lands on noon the next
					// working day.
					dueDate = helpDesk.AddTimeToDateTime(dbSession, serverLocalCreatedDate, changeManagementPolicy.TimeToApprovalDays,
						changeManagementPolicy.TimeToApprovalHours, 0, changeManagementPolicy.ShouldObeyOperatingHours);
				}
			}

			return dueDate;
		}
	}
}
