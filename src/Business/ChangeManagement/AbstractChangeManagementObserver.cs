/*
 * Defines the before and after hooks for each change-management operation, one Pre and one Post
 * per operation and overload, each taking the same parameters as the operation it mirrors. Plain
 * parameters make a hook a notification only. Where the operation has an out result, the Pre hook
 * also has an out parameter, which its body must assign and here sets to null. The Post hook takes
 * the same value by ref, so an override can read it and assign a replacement that lands in the
 * caller's variable.
 */
using System.Collections;
using System.Data;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;

namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// Hooks that ChangeManagementLocal runs before and after each operation. Every hook does
    /// nothing, so an observer overrides only the ones it needs.
    /// </summary>
    public abstract class AbstractChangeManagementObserver
    {
        /// <summary>
        /// Overriding needs the exact parameter types of the hook; a parameter name may differ in
        /// the override without effect.
        /// </summary>
        public virtual void PreHasPendingRequestForChange(DBSession dbSession, int workOrderId)
        {
        }

        public virtual void PostHasPendingRequestForChange(DBSession dbSession, int workOrderId)
        {
        }

        public virtual void PreIsChangeControlled(DBSession dbSession, int workOrderId)
        {
        }

        public virtual void PostIsChangeControlled(DBSession dbSession, int workOrderId)
        {
        }

        /// <summary>
        /// IsChangeControlled has four hook pairs, told apart by taking a work order id or a
        /// WorkOrder and by having a RequestForChange result or not, so an observer must override
        /// each overload it wants to see.
        /// </summary>
        public virtual void PreIsChangeControlled(DBSession dbSession, WorkOrder workOrder)
        {
        }

        public virtual void PostIsChangeControlled(DBSession dbSession, WorkOrder workOrder)
        {
        }

        /// <summary>
        /// C# requires an out parameter to be assigned before the method returns, so even this
        /// empty hook sets it to null; an override must assign it too.
        /// </summary>
        public virtual void PreIsChangeControlled(DBSession dbSession, int workOrderId, out RequestForChange requestForChange)
        {
            requestForChange = null;
        }

        /// <summary>
        /// Because requestForChange is by ref, an override that assigns it changes the caller's
        /// variable, and one that does not leaves it as it was.
        /// </summary>
        public virtual void PostIsChangeControlled(DBSession dbSession, int workOrderId, ref RequestForChange requestForChange)
        {
        }

        public virtual void PreIsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange)
        {
            requestForChange = null;
        }

        public virtual void PostIsChangeControlled(DBSession dbSession, WorkOrder workOrder, ref RequestForChange requestForChange)
        {
        }

        /// <summary>
        /// TryGetPolicy hooks come in two overloads, one for a WorkOrder and one for
        /// IWorkOrderPolicyFields, each with its own out and ref pair.
        /// </summary>
        public virtual void PreTryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy)
        {
            matchingPolicy = null;
        }

        public virtual void PostTryGetPolicy(DBSession dbSession, WorkOrder workOrder, ref ChangeManagementPolicy matchingPolicy)
        {
        }

        public virtual void PreTryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy)
        {
            matchingChangeManagementPolicy = null;
        }

        public virtual void PostTryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, ref ChangeManagementPolicy matchingChangeManagementPolicy)
        {
        }

        public virtual void PreApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy)
        {
        }

        public virtual void PostApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy)
        {
        }

        public virtual void PreApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
        }

        public virtual void PostApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
        }

        /// <summary>
        /// The approval overload without noteText has its own hook pair; overriding only the
        /// five-argument pair misses calls to this one.
        /// </summary>
        public virtual void PreApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy)
        {
        }

        public virtual void PostApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy)
        {
        }

        public virtual void PreGetRequestForChange(DBSession dbSession, WorkOrder workOrder)
        {
        }

        public virtual void PostGetRequestForChange(DBSession dbSession, WorkOrder workOrder)
        {
        }

        public virtual void PreGetRequestForChange(DBSession dbSession, int requestForChangeId)
        {
        }

        public virtual void PostGetRequestForChange(DBSession dbSession, int requestForChangeId)
        {
        }

        public virtual void PreRejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
        }

        public virtual void PostRejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
        }

        /// <summary>
        /// Unlike the approve, reject and request-information hooks, this pair carries no userId.
        /// </summary>
        public virtual void PreRespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy, string noteText)
        {
        }

        public virtual void PostRespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy, string noteText)
        {
        }

        public virtual void PreRequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
        }

        public virtual void PostRequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
        }

        /// <summary>
        /// Manual email has one pair keyed by request-for-change id and another keyed by decision
        /// id.
        /// </summary>
        public virtual void PreSendReviewersManualEmail(DBSession dbSession, int requestForChangeId)
        {
        }

        public virtual void PostSendReviewersManualEmail(DBSession dbSession, int requestForChangeId)
        {
        }

        public virtual void PreSendReviewerManualEmail(DBSession dbSession, int decisionId)
        {
        }

        public virtual void PostSendReviewerManualEmail(DBSession dbSession, int decisionId)
        {
        }

        /// <summary>
        /// Reassignment hands the hook the target User, while the decision is identified only by
        /// id.
        /// </summary>
        public virtual void PreReassignDecisionReviewer(DBSession dbSession, int decisionId, User user)
        {
        }

        public virtual void PostReassignDecisionReviewer(DBSession dbSession, int decisionId, User user)
        {
        }

        /// <summary>
        /// Cancellation hooks receive the whole RequestForChange rather than an id.
        /// </summary>
        public virtual void PreCancelRequestForChange(DBSession dbSession, RequestForChange requestForChange)
        {
        }

        public virtual void PostCancelRequestForChange(DBSession dbSession, RequestForChange requestForChange)
        {
        }

        public virtual void PreIsChangeReviewerOnPolicy(DBSession dbSession, User user)
        {
        }

        public virtual void PostIsChangeReviewerOnPolicy(DBSession dbSession, User user)
        {
        }

        /// <summary>
        /// The result of HasAssignmentsMatchingPolicies is a ChangeManagementPoliciesByWorkOrder,
        /// so the same out-to-null and by-ref pattern applies here and in the HasMatchingPolicies
        /// pair below.
        /// </summary>
        public virtual void PreHasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate)
        {
            changeManagementPoliciesByAssignmentTemplate = null;
        }

        public virtual void PostHasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, ref ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate)
        {
        }

        /// <summary>
        /// checkAssignments reaches both hooks unchanged, so an override can tell which variant of
        /// the check is running.
        /// </summary>
        public virtual void PreHasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder)
        {
            changeManagementPoliciesByWorkOrder = null;
        }

        public virtual void PostHasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments, ref ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder)
        {
        }

        /// <summary>
        /// Building a policy takes no session, so these two hooks have no parameters at all.
        /// </summary>
        public virtual void PreBuildChangeManagementPolicy()
        {
        }

        public virtual void PostBuildChangeManagementPolicy()
        {
        }

        public virtual void PrePersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
        }

        public virtual void PostPersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
        }

        public virtual void PreDeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
        }

        public virtual void PostDeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
        }

        public virtual void PreGetDecision(DBSession dbSession, int decisionId)
        {
        }

        public virtual void PostGetDecision(DBSession dbSession, int decisionId)
        {
        }

        /// <summary>
        /// From here on the first parameter is named session instead of dbSession; only its type
        /// matters for overriding.
        /// </summary>
        public virtual void PreSearchChangeManagement(DBSession session, string searchTerms)
        {
        }

        public virtual void PostSearchChangeManagement(DBSession session, string searchTerms)
        {
        }

        public virtual void PreGetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler)
        {
        }

        public virtual void PostGetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler)
        {
        }

        /// <summary>
        /// Both the request for change and the decision are passed, so one hook sees the full
        /// context of the message being built.
        /// </summary>
        public virtual void PreBuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision)
        {
        }

        public virtual void PostBuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision)
        {
        }

        public virtual void PreGetRequestForChangePreview(DBSession dbSession, int id)
        {
        }

        public virtual void PostGetRequestForChangePreview(DBSession dbSession, int id)
        {
        }

        /// <summary>
        /// Policy preview hooks get the policy itself and no session.
        /// </summary>
        public virtual void PreGetChangeManagementPolicyPreview(ChangeManagementPolicy policy)
        {
        }

        public virtual void PostGetChangeManagementPolicyPreview(ChangeManagementPolicy policy)
        {
        }

        public virtual void PreGetAllChangeManagementPolicies(DBSession session)
        {
        }

        public virtual void PostGetAllChangeManagementPolicies(DBSession session)
        {
        }

        public virtual void PreGetAllApprovalWorkflowInfos(DBSession session)
        {
        }

        public virtual void PostGetAllApprovalWorkflowInfos(DBSession session)
        {
        }

        /// <summary>
        /// The policy id is typed as object, so an override must not assume a numeric id.
        /// </summary>
        public virtual void PreGetChangeManagementPolicy(DBSession session, object id)
        {
        }

        public virtual void PostGetChangeManagementPolicy(DBSession session, object id)
        {
        }

        /// <summary>
        /// The work order ids come as a non-generic IList, whose element type the hook cannot rely
        /// on.
        /// </summary>
        public virtual void PreFindRequestForChangesByWorkOrderIdList(DBSession session, IList ids)
        {
        }

        public virtual void PostFindRequestForChangesByWorkOrderIdList(DBSession session, IList ids)
        {
        }

        /// <summary>
        /// Like most hooks here, this pair has no result parameter, so it can observe the count
        /// request but not alter the count.
        /// </summary>
        public virtual void PreGetViewableDecisionCountForReviewer(DBSession session, int userId)
        {
        }

        public virtual void PostGetViewableDecisionCountForReviewer(DBSession session, int userId)
        {
        }
    }
}
