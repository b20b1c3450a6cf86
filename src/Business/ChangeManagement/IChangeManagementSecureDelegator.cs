/*
 * A contract for change-management operations. Every business call takes SecurityCredentials, and
 * all but BuildChangeManagementPolicy and GetChangeManagementPolicyPreview also take a DBSession
 * to work in. The work orders, requests for change, decisions and policies it passes around are
 * the types defined in TrackIt.Core.BOM.ChangeManagement and its neighbours. The calls near the
 * end, GetInstanceInformation through OnRelease, carry no credentials or session.
 */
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
    /// The operations of the secure layer: each business operation takes the caller's
    /// credentials first.
    /// </summary>
    public interface IChangeManagementSecureDelegator
    {
        /// <summary>
        /// Looks a work order up by its integer id only, unlike the IsChangeControlled overloads
        /// below, which also accept a WorkOrder.
        /// </summary>
        bool HasPendingRequestForChange(SecurityCredentials credentials, DBSession dbSession, int workOrderId);
        bool IsChangeControlled(SecurityCredentials credentials, DBSession dbSession, int workOrderId);
        bool IsChangeControlled(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder);
        /// <summary>
        /// The out overloads differ from the plain ones only by also returning a RequestForChange
        /// through their extra parameter.
        /// </summary>
        bool IsChangeControlled(SecurityCredentials credentials, DBSession dbSession, int workOrderId, out RequestForChange requestForChange);
        bool IsChangeControlled(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange);
        bool TryGetPolicy(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy);
        /// <summary>
        /// Accepts any IWorkOrderPolicyFields rather than a WorkOrder, and returns through its out
        /// parameter the ChangeManagementPolicy matched.
        /// </summary>
        bool TryGetPolicy(SecurityCredentials credentials, DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy);
        void ApplyPolicy(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy);
        /// <summary>
        /// The userId, noteCreatedBy and noteText parameters line up with those of
        /// Decision.Approve, which stores a note only when noteText is neither null nor empty.
        /// </summary>
        void ApproveRequestForChange(SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);
        /// <summary>
        /// Same as the overload above but without note text.
        /// </summary>
        void ApproveRequestForChange(SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy);
        RequestForChange GetRequestForChange(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder);
        RequestForChange GetRequestForChange(SecurityCredentials credentials, DBSession dbSession, int requestForChangeId);
        void RejectRequestForChange(SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);
        /// <summary>
        /// Takes no userId, matching Decision.RespondToInformationRequest, which takes none either.
        /// </summary>
        void RespondToInformationRequest(SecurityCredentials credentials, DBSession dbSession, int decisionId, string noteCreatedBy, string noteText);
        void RequestInformation(SecurityCredentials credentials, DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText);
        /// <summary>
        /// Addressed by request id, while ChangeManagementNotifier's matching static takes a
        /// RequestForChange object.
        /// </summary>
        void SendReviewersManualEmail(SecurityCredentials credentials, DBSession dbSession, int requestForChangeId);
        /// <summary>
        /// Addressed by decision id, matching ChangeManagementNotifier.SendReviewerManualEmail,
        /// which takes a Decision.
        /// </summary>
        void SendReviewerManualEmail(SecurityCredentials credentials, DBSession dbSession, int decisionId);
        void ReassignDecisionReviewer(SecurityCredentials credentials, DBSession dbSession, int decisionId, User user);
        void CancelRequestForChange(SecurityCredentials credentials, DBSession dbSession, RequestForChange requestForChange);
        bool IsChangeReviewerOnPolicy(SecurityCredentials credentials, DBSession dbSession, User user);
        bool HasAssignmentsMatchingPolicies(SecurityCredentials credentials, DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate);
        /// <summary>
        /// The out dictionary maps each work order (or, when checkAssignments is set, also
        /// assignments) to its matched policy.
        /// </summary>
        bool HasMatchingPolicies(SecurityCredentials credentials, DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder);
        /// <summary>
        /// Needs credentials but no session.
        /// </summary>
        ChangeManagementPolicy BuildChangeManagementPolicy(SecurityCredentials credentials);
        void PersistChangeManagementPolicy(SecurityCredentials credentials, DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);
        void DeleteChangeManagementPolicy(SecurityCredentials credentials, DBSession dbSession, ChangeManagementPolicy changeManagementPolicy);
        Decision GetDecision(SecurityCredentials credentials, DBSession dbSession, int decisionId);
        SearchHandler SearchChangeManagement(SecurityCredentials credentials, DBSession session, string searchTerms);
        DataSet GetChangeManagementSearchResults(SecurityCredentials credentials, DBSession session, SearchHandler searchHandler);
        /// <summary>
        /// Takes both a request and a decision, while the notifier builds manual messages from one
        /// or the other.
        /// </summary>
        Message BuildManualNotificationMessageFromTemplate(SecurityCredentials credentials, DBSession session, RequestForChange rfc, Decision decision);
        string GetRequestForChangePreview(SecurityCredentials credentials, DBSession dbSession, int id);
        string GetChangeManagementPolicyPreview(SecurityCredentials credentials, ChangeManagementPolicy policy);
        ChangeManagementPolicyCollection GetAllChangeManagementPolicies(SecurityCredentials credentials, DBSession session);
        ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(SecurityCredentials credentials, DBSession session);
        /// <summary>
        /// The id is typed as object.
        /// </summary>
        ChangeManagementPolicy GetChangeManagementPolicy(SecurityCredentials credentials, DBSession session, object id);
        IList FindRequestForChangesByWorkOrderIdList(SecurityCredentials credentials, DBSession session, IList ids);
        int GetViewableDecisionCountForReviewer(SecurityCredentials credentials, DBSession session, int userId);

        /// <summary>
        /// None of the calls from here on takes credentials or a session.
        /// </summary>
        InstanceInformation GetInstanceInformation();

        void Dispose();

        /// <summary>
        /// OnInit and OnReinit both take an untyped initData object.
        /// </summary>
        void OnInit(object initData);

        void OnReinit(object initData);

        void OnRegister();

        void OnDispose();

        void OnRelease();
    }
}
