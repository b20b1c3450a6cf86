/*
 * Declares the full change-management contract as an abstract class in which every member is
 * abstract, so a concrete subclass must supply each one. The members fall into settings (Observer,
 * Host, Port), database operations that take a DBSession, a few that work without one, and
 * lifecycle calls (OnInit, OnReinit, OnRegister, OnDispose, OnRelease, Dispose). Each operation
 * with an out parameter returns a bool and hands back the matching object through the out
 * argument.
 */
using System;
using System.Collections;
using System.Data;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;
using TrackIt.Framework.Component;

namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// The change-management service: what ChangeManagementLocal offers its callers and
    /// ChangeManagementImpl carries out.
    /// </summary>
    public abstract class ChangeManagement : IDisposable
    {
        /// <summary>
        /// A const is copied into every assembly that reads it at compile time, so changing this
        /// category name needs those callers rebuilt.
        /// </summary>
        public const string ServiceLoggingCategory = "ChangeManagement";

        /// <summary>
        /// Holds the hook object whose Pre and Post methods match the data operations declared
        /// below one for one.
        /// </summary>
        public abstract AbstractChangeManagementObserver Observer { get; set; }

        /// <summary>
        /// Host and Port are settable members of the contract; nothing declared here reads them.
        /// </summary>
        public abstract string Host { get; set; }

        public abstract int Port { get; set; }

        public abstract bool HasPendingRequestForChange(DBSession dbSession, int workOrderId);
        public abstract bool IsChangeControlled(DBSession dbSession, int workOrderId);
        public abstract bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder);
        /// <summary>
        /// In the overloads with an out parameter every implementation must assign the out value
        /// before returning, even when the answer is false.
        /// </summary>
        public abstract bool IsChangeControlled(DBSession dbSession, int workOrderId, out RequestForChange requestForChange);
        public abstract bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange);
        public abstract bool TryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy);
        public abstract bool TryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy);
        public abstract void ApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy);
        public abstract void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);
        /// <summary>
        /// This overload takes no noteText; which one a caller reaches is settled by argument count
        /// at compile time.
        /// </summary>
        public abstract void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy);
        public abstract RequestForChange GetRequestForChange(DBSession dbSession, WorkOrder workOrder);
        public abstract RequestForChange GetRequestForChange(DBSession dbSession, int requestForChangeId);
        public abstract void RejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);
        public abstract void RespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy, string noteText);
        public abstract void RequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);
        public abstract void SendReviewersManualEmail(DBSession dbSession, int requestForChangeId);
        public abstract void SendReviewerManualEmail(DBSession dbSession, int decisionId);
        public abstract void ReassignDecisionReviewer(DBSession dbSession, int decisionId, User user);
        public abstract void CancelRequestForChange(DBSession dbSession, RequestForChange requestForChange);
        public abstract bool IsChangeReviewerOnPolicy(DBSession dbSession, User user);
        public abstract bool HasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate);
        public abstract bool HasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder);
        /// <summary>
        /// Building a policy needs no session; the example then fills in its fields and passes it
        /// to PersistChangeManagementPolicy.
        /// </summary>
        public abstract ChangeManagementPolicy BuildChangeManagementPolicy();
        public abstract void PersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);
        public abstract void DeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);
        public abstract Decision GetDecision(DBSession dbSession, int decisionId);
        /// <summary>
        /// Search is split in two: this call returns a SearchHandler, which the caller runs through
        /// a Search before GetChangeManagementSearchResults reads the rows, as the example does.
        /// </summary>
        public abstract SearchHandler SearchChangeManagement(DBSession session, string searchTerms);
        public abstract DataSet GetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler);
        public abstract Message BuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision);
        public abstract string GetRequestForChangePreview(DBSession dbSession, int id);
        public abstract string GetChangeManagementPolicyPreview(ChangeManagementPolicy policy);
        public abstract ChangeManagementPolicyCollection GetAllChangeManagementPolicies(DBSession session);
        public abstract ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(DBSession session);
        /// <summary>
        /// The policy id is typed as object, so implementations decide which key types they accept.
        /// </summary>
        public abstract ChangeManagementPolicy GetChangeManagementPolicy(DBSession session, object id);
        public abstract IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids);
        public abstract int GetViewableDecisionCountForReviewer(DBSession session, int userId);

        public abstract InstanceInformation GetInstanceInformation();

        /// <summary>
        /// initData is untyped; ChangeManagementInterceptor in this namespace casts the value it
        /// receives in its own OnInit to SecurityCredentials, and the example passes credentials
        /// here.
        /// </summary>
        public abstract void OnInit(object initData);

        public abstract void OnReinit(object initData);

        public abstract void OnRegister();

        public abstract void OnDispose();

        public abstract void OnRelease();

        /// <summary>
        /// Dispose is abstract beside OnDispose and OnRelease, so each subclass decides how these
        /// relate.
        /// </summary>
        public abstract void Dispose();
    }
}
