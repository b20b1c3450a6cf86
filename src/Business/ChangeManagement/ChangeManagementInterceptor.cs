/*
 * Forwards every change-management operation to SecureDelegator, adding the stored credentials as
 * the first argument and returning the delegator's result unchanged. Out parameters are passed
 * straight through, so whatever the delegator assigns reaches the caller. Two pieces of state must
 * be in place first: SecureDelegator through its setter and the credentials through OnInit. OnInit
 * only stores the credentials, while OnRegister, OnDispose and OnRelease are forwarded without
 * them. InterceptorHelper creates a bare instance with neither piece set.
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

namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// Sits between ChangeManagementLocal and the secure delegator: it keeps the credentials the
    /// component was initialised with and hands them to the delegator with every call.
    /// </summary>
    public class ChangeManagementInterceptor
    {
        /// <summary>
        /// Stays null until OnInit runs; before that every forwarded call hands the delegator a
        /// null credentials argument.
        /// </summary>
        private SecurityCredentials _credentials;

        /// <summary>
        /// Must be assigned before any call other than OnInit; while it is null each of those
        /// methods throws NullReferenceException.
        /// </summary>
        public IChangeManagementSecureDelegator SecureDelegator { get; set; }

        public void OnInit(object initData)
        {
            // The cast throws InvalidCastException for any other type, while a null initData
            // passes and leaves the credentials null. Calling OnInit again replaces the
            // credentials used by all later calls.
            _credentials = (SecurityCredentials)initData;
        }

        public void OnRegister()
        {
            SecureDelegator.OnRegister();
        }

        public void OnDispose()
        {
            SecureDelegator.OnDispose();
        }

        public void OnRelease()
        {
            SecureDelegator.OnRelease();
        }

        /// <summary>
        /// Each operation below has the same shape: same name, the stored credentials inserted
        /// first, then the caller's arguments in their original order.
        /// </summary>
        public bool HasPendingRequestForChange(DBSession dbSession, int workOrderId)
        {
            return SecureDelegator.HasPendingRequestForChange(_credentials, dbSession, workOrderId);
        }

        public bool IsChangeControlled(DBSession dbSession, int workOrderId)
        {
            return SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrderId);
        }

        public bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder)
        {
            return SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrder);
        }

        public bool IsChangeControlled(DBSession dbSession, int workOrderId, out RequestForChange requestForChange)
        {
            // The out argument is forwarded as out, so the delegator must assign it and the caller
            // sees that value directly.
            return SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrderId, out requestForChange);
        }

        public bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange)
        {
            return SecureDelegator.IsChangeControlled(_credentials, dbSession, workOrder, out requestForChange);
        }

        public bool TryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy)
        {
            return SecureDelegator.TryGetPolicy(_credentials, dbSession, workOrder, out matchingPolicy);
        }

        public bool TryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy)
        {
            return SecureDelegator.TryGetPolicy(_credentials, dbSession, workOrderPolicyFields, out matchingChangeManagementPolicy);
        }

        public void ApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy)
        {
            // The work order and policy are forwarded exactly as received, including a null
            // policy, since nothing here checks arguments.
            SecureDelegator.ApplyPolicy(_credentials, dbSession, workOrder, changeManagementPolicy);
        }

        public void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            SecureDelegator.ApproveRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        public void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy)
        {
            // This overload maps to the delegator's overload without noteText, keeping the two
            // approval paths separate.
            SecureDelegator.ApproveRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy);
        }

        public RequestForChange GetRequestForChange(DBSession dbSession, WorkOrder workOrder)
        {
            return SecureDelegator.GetRequestForChange(_credentials, dbSession, workOrder);
        }

        public RequestForChange GetRequestForChange(DBSession dbSession, int requestForChangeId)
        {
            // The two GetRequestForChange overloads are chosen at compile time by the argument
            // type, and each reaches the matching delegator overload.
            return SecureDelegator.GetRequestForChange(_credentials, dbSession, requestForChangeId);
        }

        public void RejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            // Reject, request information and respond follow the approval pattern; respond is the
            // one without a userId.
            SecureDelegator.RejectRequestForChange(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        public void RespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy, string noteText)
        {
            SecureDelegator.RespondToInformationRequest(_credentials, dbSession, decisionId, noteCreatedBy, noteText);
        }

        public void RequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            SecureDelegator.RequestInformation(_credentials, dbSession, decisionId, userId, noteCreatedBy, noteText);
        }

        public void SendReviewersManualEmail(DBSession dbSession, int requestForChangeId)
        {
            // Manual email exists for all reviewers of a request, by request id, and for one
            // reviewer, by decision id.
            SecureDelegator.SendReviewersManualEmail(_credentials, dbSession, requestForChangeId);
        }

        public void SendReviewerManualEmail(DBSession dbSession, int decisionId)
        {
            SecureDelegator.SendReviewerManualEmail(_credentials, dbSession, decisionId);
        }

        public void ReassignDecisionReviewer(DBSession dbSession, int decisionId, User user)
        {
            SecureDelegator.ReassignDecisionReviewer(_credentials, dbSession, decisionId, user);
        }

        public void CancelRequestForChange(DBSession dbSession, RequestForChange requestForChange)
        {
            SecureDelegator.CancelRequestForChange(_credentials, dbSession, requestForChange);
        }

        public bool IsChangeReviewerOnPolicy(DBSession dbSession, User user)
        {
            return SecureDelegator.IsChangeReviewerOnPolicy(_credentials, dbSession, user);
        }

        public bool HasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate)
        {
            return SecureDelegator.HasAssignmentsMatchingPolicies(_credentials, dbSession, incidentTemplate, out changeManagementPoliciesByAssignmentTemplate);
        }

        public bool HasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder)
        {
            // checkAssignments is forwarded unchanged, so the delegator decides whether
            // assignments are checked.
            return SecureDelegator.HasMatchingPolicies(_credentials, dbSession, workOrder, checkAssignments, out changeManagementPoliciesByWorkOrder);
        }

        public ChangeManagementPolicy BuildChangeManagementPolicy()
        {
            // Only the credentials are forwarded, since building a policy uses no session.
            return SecureDelegator.BuildChangeManagementPolicy(_credentials);
        }

        public void PersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
            SecureDelegator.PersistChangeManagementPolicy(_credentials, dbSession, changeManagementPolicy);
        }

        public void DeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
            SecureDelegator.DeleteChangeManagementPolicy(_credentials, dbSession, changeManagementPolicy);
        }

        public Decision GetDecision(DBSession dbSession, int decisionId)
        {
            return SecureDelegator.GetDecision(_credentials, dbSession, decisionId);
        }

        public SearchHandler SearchChangeManagement(DBSession session, string searchTerms)
        {
            // The handler returned here is later given back to GetChangeManagementSearchResults
            // after the caller has run it, so both calls use the same credentials if OnInit was
            // not called in between.
            return SecureDelegator.SearchChangeManagement(_credentials, session, searchTerms);
        }

        public DataSet GetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler)
        {
            return SecureDelegator.GetChangeManagementSearchResults(_credentials, session, searchHandler);
        }

        public Message BuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision)
        {
            // The built Message is returned to the caller; nothing here sends it.
            return SecureDelegator.BuildManualNotificationMessageFromTemplate(_credentials, session, rfc, decision);
        }

        public string GetRequestForChangePreview(DBSession dbSession, int id)
        {
            return SecureDelegator.GetRequestForChangePreview(_credentials, dbSession, id);
        }

        public string GetChangeManagementPolicyPreview(ChangeManagementPolicy policy)
        {
            // Policy preview too goes without a session.
            return SecureDelegator.GetChangeManagementPolicyPreview(_credentials, policy);
        }

        public ChangeManagementPolicyCollection GetAllChangeManagementPolicies(DBSession session)
        {
            return SecureDelegator.GetAllChangeManagementPolicies(_credentials, session);
        }

        public ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(DBSession session)
        {
            return SecureDelegator.GetAllApprovalWorkflowInfos(_credentials, session);
        }

        public ChangeManagementPolicy GetChangeManagementPolicy(DBSession session, object id)
        {
            // The object id is passed on untouched, so its accepted types are whatever the
            // delegator supports.
            return SecureDelegator.GetChangeManagementPolicy(_credentials, session, id);
        }

        public IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids)
        {
            // The id list is forwarded as the same IList reference the caller gave.
            return SecureDelegator.FindRequestForChangesByWorkOrderIdList(_credentials, session, ids);
        }

        public int GetViewableDecisionCountForReviewer(DBSession session, int userId)
        {
            return SecureDelegator.GetViewableDecisionCountForReviewer(_credentials, session, userId);
        }
    }

    /// <summary>
    /// Hands out interceptors as plain object values, so the caller must cast the result to
    /// ChangeManagementInterceptor.
    /// </summary>
    public static class InterceptorHelper
    {
        public static object GetInterceptorInstance()
        {
            // Every call builds a new interceptor with no delegator and no credentials, so each
            // one must be set up separately before use.
            return new ChangeManagementInterceptor();
        }
    }
}
