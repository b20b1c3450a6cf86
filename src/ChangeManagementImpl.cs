/*
 * Implements the change-management service: it decides whether work orders fall under change
 * control, matches and applies rule-engine policies, and drives reviewer decisions on requests for
 * change. Many public methods first assert their session argument. They then delegate to a
 * data-access singleton, to a rules, help-desk, administration or security instance created by a
 * factory and disposed by a using block, or to a Decision or RequestForChange object that performs
 * the state change itself. Every decision action loads its decision through GetDecision, which
 * turns a missing row into DecisionNotFoundException. Search runs in two steps:
 * SearchChangeManagement configures a handler, and GetChangeManagementSearchResults turns the
 * identifiers in that handler's Results into one SQL query. Per-thread client credentials live in
 * a dictionary guarded by a single lock object, while component credentials are authenticated once
 * and then cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using TrackIt.Business.Administration;
using TrackIt.Business.ChangeManagement;
using TrackIt.Business.HelpDesk;
using TrackIt.Core.BOM;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.Credential;
using TrackIt.Core.DAO;
using TrackIt.Core.DAO.ChangeManagement;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Localization;
using TrackIt.Core.Rules;
using TrackIt.Core.Search;
using TrackIt.Core.Security;
using TrackIt.Framework.Component;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;
using TrackIt.Utility.Encryption;

namespace TrackIt.Business.ChangeManagement.ChangeManagementImpl
{
    /// <summary>
    /// Sealed implementation of the abstract ChangeManagement service that also implements
    /// IComponentImpl. Its only state is an init flag, the creation strategy, an observer, the
    /// cached component credentials and the per-thread credential map.
    /// </summary>
    internal sealed class ChangeManagementImpl : ChangeManagement, IComponentImpl
    {

        /// <summary>
        /// Set by OnInit. OnReinit clears it before calling OnInit again, so the init body runs a
        /// second time.
        /// </summary>
        private bool _isInitialized = false;
        private InstanceCreationStrategyType _creationStrategyType;
        private AbstractChangeManagementObserver _observer = null;
        /// <summary>
        /// Filled on the first call to GetComponentCredentials and returned from then on without
        /// authenticating again.
        /// </summary>
        private SecurityCredentials _generatedComponentCredentials = null;

        /// <summary>
        /// This caches the credentials from the SOAP request so they can
        /// be accessed by business code.
        /// </summary>
        private Dictionary<int, SecurityCredentials> ThreadingContextMap = new Dictionary<int, SecurityCredentials>();
        /// <summary>
        /// Every read and write of ThreadingContextMap happens inside a lock on this object,
        /// because a Dictionary is not built for concurrent writers.
        /// </summary>
        private object ContextMapLock = new object();

        /// <summary>
        /// Label metadata id passed to the default localizer. The text it returns is used as a
        /// format string that takes the old reviewer name as {0} and the new one as {1}.
        /// </summary>
        private const int ReassignDecisionReviewerNoteTextMetadataId = 5865;
        /// <summary>
        /// Label metadata id whose localized text is the format string in
        /// GetChangeManagementPolicyPreview, taking six arguments from the policy name through the
        /// required number of approvals.
        /// </summary>
        private const int PolicyInfoFormatMetadataId = 6051;

        #region Where used
        /// <summary>
        /// Counts only pending requests for change linked to the work order, whereas
        /// IsChangeControlled counts requests in any state. Any count above zero means true.
        /// </summary>
        public override bool HasPendingRequestForChange(DBSession dbSession, int workOrderId)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);

            int count = (int)RequestForChangeDAO.Instance().GetPendingRequestForChangeCount(dbSession, workOrderId);
            return count > 0;
        }

        /// <summary>
        /// A work order is change controlled when at least one request for change, in any state,
        /// references it.
        /// </summary>
        public override bool IsChangeControlled(DBSession dbSession, int workOrderId)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);

            int count = (int)RequestForChangeDAO.Instance().GetRequestForChangeCount(dbSession, workOrderId);
            return count > 0;
        }

        public override bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("workOrder", workOrder);

            return IsChangeControlled(dbSession, workOrder.Id);
        }

        /// <summary>
        /// Unlike the count-based overloads, this one loads the request itself. A missing request
        /// is reported by returning false with a null out value rather than by throwing, and the
        /// miss is logged as two warnings.
        /// </summary>
        public override bool IsChangeControlled(DBSession dbSession, int workOrderId, out RequestForChange requestForChange)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);

            bool result = false;

            try
            {
                requestForChange = RequestForChangeDAO.Instance().GetByWorkOrderId(dbSession, workOrderId);
                // Reached only when the DAO returned without throwing, so finding the row is what
                // makes the result true.
                result = true;
            }
            catch (ObjectNotFoundException x)
            {
                result = false;
                requestForChange = null;
                
                Log.Warn(x, "RequestForChange not found.");
                Log.Warn("Searched for RequestForChange by WorkOrder ID = {0}", workOrderId);   
            }

            return result;
        }

        public override bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("workOrder", workOrder);

            return IsChangeControlled(dbSession, workOrder.Id, out requestForChange);
        }

        /// <summary>
        /// Delegates through the work order's policy-fields wrapper, so every caller ends in the
        /// same rule-engine lookup below.
        /// </summary>
        public override bool TryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingChangeManagementPolicy)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("workOrder", workOrder);
            
            return TryGetPolicy(dbSession, workOrder.WorkOrderPolicyFieldsWrapper, out matchingChangeManagementPolicy);
        }

        public override bool TryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("workOrder", workOrderPolicyFields);

            bool result = false;

            using (Rules rules = RulesFactory.GetInstance(dbSession.Credentials))
            {
                PolicyQuery query = workOrderPolicyFields.GetPolicyQuery();

                RulesPolicy outPolicy = null;
                // Asks the rules engine for a policy in the "ChangeManagement" set that matches
                // the query built from the fields. The engine's boolean is returned unchanged.
                result = rules.TryGetPolicy(dbSession, "ChangeManagement", query, out outPolicy);

                // The engine hands back a base RulesPolicy, so it is cast here. The cast throws if
                // the matched policy is not a ChangeManagementPolicy, while a null outPolicy stays
                // null.
                matchingChangeManagementPolicy = (ChangeManagementPolicy) outPolicy;
            }

            return result;
        }

        /// <summary>
        /// Runs a policy against a work order for the first time. The guard below refuses work
        /// orders that already have a request for change, so this path does not apply a second
        /// policy.
        /// </summary>
        public override void ApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("workOrder", workOrder);
            ValueUtility.AssertNotNullObject("changeManagementPolicy", changeManagementPolicy);

            if (IsChangeControlled(dbSession, workOrder))
            {
                throw new ArgumentException("Can not apply a ChangeManagementPolicy to a WorkOrder that is already is associated to a RequestForChange.  WorkOrder ID: " + workOrder.Id);
            }

            // The rule arguments carry the session, the work order and
            // ExecutionReason.InitialPolicyApplication into the policy's execution.
            ChangeManagementRuleArgs changeManagementRuleArgs = new ChangeManagementRuleArgs(dbSession, ExecutionReason.InitialPolicyApplication, workOrder);

            using (Rules rules = RulesFactory.GetInstance(dbSession.Credentials))
            {
                rules.ExecutePolicy(changeManagementPolicy, changeManagementRuleArgs);
            }
        }

        /// <summary>
        /// Shorthand for an approval without note text. It passes null, which the longer overload
        /// accepts because that overload asserts only noteCreatedBy.
        /// </summary>
        public override void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotEmptyOrNullString("noteCreatedBy", noteCreatedBy);

            ApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy, null);
        }

        public override void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotEmptyOrNullString("noteCreatedBy", noteCreatedBy);
            
            // All decision actions follow this pattern: load through GetDecision, which throws
            // DecisionNotFoundException for an unknown id, then let the Decision record the action
            // stamped with the current wall-clock time.
            Decision decision = GetDecision(dbSession, decisionId);
            decision.Approve(userId, DateTime.Now, DateTimeType.WallClock, noteCreatedBy, noteText);
        }

        /// <summary>
        /// Get the RequestForChange by a given WorkOrder.
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="workOrder"></param>
        /// <returns></returns>
        public override RequestForChange GetRequestForChange(DBSession dbSession, WorkOrder workOrder)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("workOrder", workOrder);

            try
            {
                return RequestForChangeDAO.Instance().GetByWorkOrderId(dbSession, workOrder.Id);
            }
            catch (ObjectNotFoundException ex)
            {
                // This overload throws for a missing row, while IsChangeControlled with an out
                // parameter returns false for the same case.
                Log.Error(ex);
                throw new RequestForChangeNotFoundException(ex);
            }
        }

        /// <summary>
        /// Unlike the work-order overload, this one does not assert dbSession. A missing id is
        /// logged and rethrown as RequestForChangeNotFoundException.
        /// </summary>
        public override RequestForChange GetRequestForChange(DBSession dbSession, int requestForChangeId)
        {
            try
            {
                return RequestForChangeDAO.Instance().Retrieve(dbSession, requestForChangeId);
            }
            catch (ObjectNotFoundException ex)
            {
                Log.Error(ex);
                throw new RequestForChangeNotFoundException(ex);
            }
        }

        /// <summary>
        /// Rejection, unlike approval, requires a non-empty note text.
        /// </summary>
        public override void RejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotEmptyOrNullString("noteCreatedBy", noteCreatedBy);
            ValueUtility.AssertNotEmptyOrNullString("noteText", noteText);

            Decision decision = GetDecision(dbSession, decisionId);
            decision.Reject(userId, DateTime.Now, DateTimeType.WallClock, noteCreatedBy, noteText);
        }

        /// <summary>
        /// Unlike the other decision actions, no user id is passed; the response is recorded with
        /// only the note author and text.
        /// </summary>
        public override void RespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy, string noteText)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotEmptyOrNullString("noteCreatedBy", noteCreatedBy);
            ValueUtility.AssertNotEmptyOrNullString("noteText", noteText);

            Decision decision = GetDecision(dbSession, decisionId);
            decision.RespondToInformationRequest(DateTime.Now, DateTimeType.WallClock, noteCreatedBy, noteText);
        }

        public override void RequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy, string noteText)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotEmptyOrNullString("noteCreatedBy", noteCreatedBy);
            ValueUtility.AssertNotEmptyOrNullString("noteText", noteText);

            Decision decision = GetDecision(dbSession, decisionId);
            decision.RequestInformation(userId, DateTime.Now, DateTimeType.WallClock, noteCreatedBy, noteText);
        }

        public override void SendReviewersManualEmail(DBSession dbSession, int requestForChangeId)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);

            // Throws RequestForChangeNotFoundException for an unknown id before any email is
            // attempted.
            RequestForChange requestForChange = GetRequestForChange(dbSession, requestForChangeId);
            ChangeManagementNotifier.SendReviewersManualEmail(dbSession, requestForChange);
        }

        public override void SendReviewerManualEmail(DBSession dbSession, int decisionId)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            
            Decision decision = GetDecision(dbSession, decisionId);
            ChangeManagementNotifier.SendReviewerManualEmail(dbSession, decision);
        }

        /// <summary>
        /// The decision is loaded before the permission check, so an unknown id fails with
        /// DecisionNotFoundException even for a caller lacking the ReassignDecisionReviewer right.
        /// </summary>
        public override void ReassignDecisionReviewer(DBSession dbSession, int decisionId, User user)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("user", user);

            Decision decision = GetDecision(dbSession, decisionId);
            UserSecurity.AssertSecurableOperation(dbSession.Credentials, ChangeManagementSecurableOperations.ReassignDecisionReviewer);

            // The current reviewer's name is captured before reassigning, because the note records
            // both the outgoing and the incoming name.
            string originalApprover = decision.DecisionReviewerFullName;
            string newApprover = user.FullName;
            string noteText = Localization.GetDefaultLocalizer().GetLabelLocalized(ReassignDecisionReviewerNoteTextMetadataId);
            // Example: reassigning from Reviewer A to Reviewer B puts Reviewer A into {0} and
            // Reviewer B into {1} of the localized pattern.
            noteText = string.Format(noteText, originalApprover, newApprover);
                 
            // The note is attributed to the caller's credentials, not to either reviewer.
            decision.ReassignDecisionReviewer(user, DateTime.Now, DateTimeType.WallClock, dbSession.Credentials.FullName, noteText);
        }

        /// <summary>
        /// Cancelling a RFC.
        /// </summary>
        /// <param name="dbSession"></param>
        /// <param name="requestForChange"></param>
        public override void CancelRequestForChange(DBSession dbSession, RequestForChange requestForChange)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("requestForChange", requestForChange);
            
            // Cancellation is left entirely to the RequestForChange, stamped with the current
            // wall-clock time.
            requestForChange.Cancel(DateTime.Now, DateTimeType.WallClock);
        }

        public override bool IsChangeReviewerOnPolicy(DBSession dbSession, User user)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("user", user);

            // True when the user is a reviewer on at least one policy.
            return ChangeReviewerDAO.Instance().GetPolicyCountForUser(dbSession, user.Id) > 0;
        }

        /// <summary>
        /// Checks each assignment template of the incident template against the policy rules. The
        /// out collection is always created and stays empty when nothing matches; the result is
        /// true if at least one template matched.
        /// </summary>
        public override bool HasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("incidentTemplate", incidentTemplate);

            bool result = false;
            
            AssignmentTemplateCollection assignments = FindAssignmentTemplates(dbSession, incidentTemplate);

            changeManagementPoliciesByAssignmentTemplate = new ChangeManagementPoliciesByWorkOrder();

            foreach (AssignmentTemplate assignment in assignments)
            {
                ChangeManagementPolicy outAssignmentPolicy;
                
                if (TryGetPolicy(dbSession, assignment, out outAssignmentPolicy))
                {
                    changeManagementPoliciesByAssignmentTemplate.Add(assignment, outAssignmentPolicy);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the matching policies for the work order itself and, when asked, for each
        /// assignment of an Incident. The out collection is always non-null.
        /// </summary>
        public override bool HasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments, out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder)
        {
            ValueUtility.AssertNotNullObject("dbSession", dbSession);
            ValueUtility.AssertNotNullObject("workOrder", workOrder);

            bool result = false;
            
            changeManagementPoliciesByWorkOrder = new ChangeManagementPoliciesByWorkOrder();

            // Check WorkOrder for policy match.
            ChangeManagementPolicy changeManagementPolicyOutWorkOrder;
            if (TryGetPolicy(dbSession, workOrder, out changeManagementPolicyOutWorkOrder))
            {                
                changeManagementPoliciesByWorkOrder.Add(workOrder, changeManagementPolicyOutWorkOrder);
                result = true;
            }

            // Work orders that are not an Incident skip the assignment pass even when
            // checkAssignments is true.
            if (checkAssignments && workOrder is Incident)
            {
                // Get the Assignments for the Incident.
                AssignmentCollection assignments = FindAssignments(dbSession, (Incident) workOrder);

                // Check Assignments for policy matches.
                foreach (Assignment assignment in assignments)
                {
                    ChangeManagementPolicy changeManagementPolicyOutAssignment;

                    // Each matching assignment is added beside the work order's own entry, so a
                    // single call can return several policies.
                    if (TryGetPolicy(dbSession, assignment, out changeManagementPolicyOutAssignment))
                    {                        
                        changeManagementPoliciesByWorkOrder.Add(assignment, changeManagementPolicyOutAssignment);
                        result = true;
                    }
                }
            }

            return result;
        }

        public override ChangeManagementPolicy BuildChangeManagementPolicy()
        {
            return ChangeManagementPolicy.Build();
        }

        /// <summary>
        /// Both validations run before the rules engine is touched. A policy with no reviewers or
        /// no scoping field is rejected with ChangeManagementException, and nothing is persisted.
        /// </summary>
        public override void PersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
            ValueUtility.AssertNotNullObject("policy", changeManagementPolicy);
            ValueUtility.AssertNotNullObject("dbSession", dbSession);

            ValidateNumberOfReviewers(changeManagementPolicy);
            ValidateIsNotGlobalPolicy(changeManagementPolicy);

            using (Rules rules = RulesFactory.GetInstance(dbSession.Credentials))
            {
                rules.PersistPolicy(dbSession, changeManagementPolicy);
            }
        }

        /// <summary>
        /// Unlike persisting, deleting runs no validation; the rules engine removes the policy.
        /// </summary>
        public override void DeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
        {
            ValueUtility.AssertNotNullObject("changeManagementPolicy", changeManagementPolicy);
            ValueUtility.AssertNotNullObject("dbSession", dbSession);

            using (Rules rules = RulesFactory.GetInstance(dbSession.Credentials))
            {
                rules.DeletePolicy(dbSession, changeManagementPolicy);
            }
        }

        /// <summary>
        /// Shared loader for every decision action. A missing row is logged and surfaces as
        /// DecisionNotFoundException.
        /// </summary>
        public override Decision GetDecision(DBSession dbSession, int decisionId)
        {
            Decision decision = null;

            try
            {
                decision = DecisionDAO.Instance().Retrieve(dbSession, decisionId);
                // In the GUI we use a FIFO queue so to show the most recent note to the user we need to descend sort
                decision.Notes.ApplySort("CreatedDate", ListSortDirection.Descending);
            }
            catch (ObjectNotFoundException x)
            {
                Log.Error(x);
                throw new DecisionNotFoundException(x);
            }

            return decision;
        }

        /// <summary>
        /// No search runs here. The handler is returned configured with the ChangeManagement search
        /// name and the raw terms, and GetChangeManagementSearchResults later reads its Results.
        /// </summary>
        public override SearchHandler SearchChangeManagement(DBSession session, string searchTerms)
        {
            ValueUtility.AssertNotNullObject("session", session);

            SearchHandler searchHandler = new SearchHandler(session.Credentials);
            searchHandler.SearchName = ChangeManagementSearchName;
            searchHandler.SearchTerms = searchTerms;

            return searchHandler;
        }

        /// <summary>
        /// Name given to every handler built by SearchChangeManagement.
        /// </summary>
        private static readonly string ChangeManagementSearchName = "ChangeManagement";
        /// <summary>
        /// Five placeholders, each filled with a comma-separated IN list: {0} task note ids, {1}
        /// workstation numbers, {2} user ids, {3} status ids and {4} work order ids. A row matches
        /// when any list hits, including through a note that belongs to the work order. Results
        /// come newest work order id first.
        /// </summary>
        private static readonly string ChangeManagementSearchResultsQueryString
            = "select v.* from vtasks_changerequest v left outer join (select tn.WOID from TaskNote tn where tn.TaskNoteId in ({0}) group by tn.woid) x on v.woid = x.woid where v.WS_NUM in ({1}) or V.USERID in ({2}) or v.WorkOrderStatusId in ({3}) or v.WOID in ({4}) or x.woid is not null order by v.WOID desc ";


        /// <summary>
        /// Turns the identifiers gathered per indexed table into one query over the change-request
        /// view. Tables absent from the results keep the sentinel list, so every IN clause stays
        /// valid.
        /// </summary>
        public override DataSet GetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler)
        {
            DataSet resultsSet;

            using (SearchFactory.GetInstance(session.Credentials))
            {
                // Start all identifier lists as empty strings so we can always use the IN condition in the query
                string taskNoteIds = "-1";
                string workStationIds = "-1";
                string technicianId = "-1";
                string workOrderStatusIds = "-1";
                string changeRequestIds = "-1";

                // Create an SQL query using the ids that were returned from the indexed column searching
                if (searchHandler.Results.ContainsKey("TaskNote"))
                {
                    // Each present result table replaces the sentinel with a list that still
                    // begins with -1.
                    taskNoteIds = GetIdSearchString(searchHandler.Results["TaskNote"].Identifiers);
                }
                if (searchHandler.Results.ContainsKey("WORKSTAT"))
                {
                    workStationIds = GetIdSearchString(searchHandler.Results["WORKSTAT"].Identifiers);
                }
                if (searchHandler.Results.ContainsKey("TIUSER"))
                {
                    technicianId = GetIdSearchString(searchHandler.Results["TIUSER"].Identifiers);
                }
                if (searchHandler.Results.ContainsKey("WorkOrderStatus"))
                {
                    workOrderStatusIds = GetIdSearchString(searchHandler.Results["WorkOrderStatus"].Identifiers);
                }
                if (searchHandler.Results.ContainsKey("TASKS"))
                {
                    changeRequestIds = GetIdSearchString(searchHandler.Results["TASKS"].Identifiers);
                }

                // Example: with TaskNote results 12 and 40 and no other tables, {0} becomes
                // -1,'12','40' and every other slot stays -1.
                string query = string.Format(ChangeManagementSearchResultsQueryString, taskNoteIds, workStationIds, technicianId, workOrderStatusIds, changeRequestIds);
                
                TrackIt.Core.DataAccess.DataAccess dataAccess = DataAccessFactory.GetInstance();
                // The data-access instance is disposed in finally, so it is released even when the
                // query throws.
                try
                {
                    // Rows come back in a DataSet under the table name vTASKS_ChangeRequest.
                    resultsSet = dataAccess.ExecuteSQLQueryAsDataSet(session, query, "vTASKS_ChangeRequest", true);
                }
                finally
                {
                    if (dataAccess != null)
                    {
                        dataAccess.Dispose();
                    }
                }
            }

            return resultsSet;
        }

        /// <summary>
        /// Builds the body of an IN list: the sentinel followed by each identifier as a quoted
        /// literal.
        /// </summary>
        private string GetIdSearchString(IdentifierCollection identifiers)
        {
            // Start the list with a '-1' integer since no identifiers should be that and we won't have an empty list in the IN
            string searchString = "-1";

            // Example: identifiers 7 and a'b give -1,'7','a''b'. Single quotes are doubled, and a
            // null identifier becomes the empty literal ''.
            foreach (string identifier in identifiers)
            {
                // Quote each identifier as a literal so it cannot alter the query
                searchString = searchString + ",'" + (identifier ?? string.Empty).Replace("'", "''") + "'";
            }

            return searchString;
        }

        /// <summary>
        /// Builds the email without sending it. A null decision selects the message for all
        /// reviewers of the request; otherwise the message is for that decision's reviewer.
        /// </summary>
        public override Message BuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, Decision decision)
        {
            Message message = null;
            // The work runs on a new session from session.Connect, and the using block disposes it
            // once the message has been built and returned.
            using (DBSession clonedSession = session.Connect())
            {
                if (decision == null)
                {
                     message = ChangeManagementNotifier.BuildReviewersManualEmailMessage(clonedSession, rfc);
                }
                else
                {
                    message = ChangeManagementNotifier.BuildReviewerManualEmailMessage(clonedSession, decision);
                }
                return message;
            }
        }

        public override string GetRequestForChangePreview(DBSession dbSession, int id)
        {
            // Renders the preview through the administration service's report generator, using
            // fixed names for the client preview pane, the data sections and the XSL file, for the
            // given request id.
            using (TrackIt.Business.Administration.Administration administration = AdministrationFactory.GetInstance(dbSession.Credentials))
            {
                return administration.GetPreviewReport(dbSession, "TrackIt.Application.TechnicianClient.PreviewPane", "requestForChange", "requestForChangePreview", "RequestForChangePreview.xsl", id);
            }
        }

        /// <summary>
        /// Returns an empty string for a null policy. Otherwise the reviewer names become the fifth
        /// argument of the localized format.
        /// </summary>
        public override string GetChangeManagementPolicyPreview(ChangeManagementPolicy policy)
        {
            if (policy != null)
            {
                // Example: reviewers with Order 2 and 1 come out as the order-1 name, a newline,
                // then the order-2 name.
                string reviewerNames = string.Join(Environment.NewLine, policy.Reviewers.OrderBy(r => r.Order).Select(r => r.FullName));

                string policyPreview = string.Format(
                    Localization.GetDefaultLocalizer().GetLabelLocalized(PolicyInfoFormatMetadataId),
                    policy.Name,
                    policy.TimeToApprovalDays,
		            policy.TimeToApprovalHours,
                    policy.Instructions,
                    reviewerNames,
                    policy.RequiredNumberOfApprovals
                    );
                return policyPreview;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only the first call sets the flag; later calls return early until OnReinit clears it.
        /// </summary>
        public override void OnInit(object initData)
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
        }

        public override void OnRegister()
        {
        }

        public override void OnDispose()
        {
        }

        public override void OnRelease()
        {
        }

        /// <summary>
        /// Throws PolicyReviewersCountError when the reviewer list is empty. Any positive count
        /// passes, whatever RequiredNumberOfApprovals says.
        /// </summary>
        private void ValidateNumberOfReviewers(ChangeManagementPolicy policy)
        {
            if (policy.Reviewers.Count == 0)
            {
                throw new ChangeManagementException(ChangeManagementErrorCode.PolicyReviewersCountError);
            }
        }

        private void ValidateIsNotGlobalPolicy(ChangeManagementPolicy policy)
        {
            // A policy with none of the seven scoping fields set is refused with
            // GlobalPolicyNotAllowedError. Setting any one of them, for example only Priority, is
            // enough to pass.
            if (policy.User == null && policy.Department == null && policy.Location == null && policy.Type == null && policy.SubType == null && policy.Category == null && policy.Priority == null)
            {
                throw new ChangeManagementException(ChangeManagementErrorCode.GlobalPolicyNotAllowedError);
            }
        }

        /// <summary>
        /// True only when the reviewer, its email and a non-empty address all exist.
        /// </summary>
        private static bool IsReviewerEmailDefined(User reviewer)
        {
            bool result = reviewer != null && reviewer.Email != null && !ValueUtility.IsEmptyOrNullString(reviewer.Email.Address);
            return result;
        }

        /// <summary>
        /// A help-desk instance is created for each call with the session's credentials and is
        /// disposed once the templates for the incident template id are fetched.
        /// </summary>
        private AssignmentTemplateCollection FindAssignmentTemplates(DBSession dbSession, IncidentTemplate incidentTemplate)
        {
            AssignmentTemplateCollection assignments = null;

            using (TrackIt.Business.HelpDesk.HelpDesk helpDesk = HelpDeskFactory.GetInstance(dbSession.Credentials))
            {
                assignments = helpDesk.FindAllAssignmentTemplates(dbSession, incidentTemplate.Id);
            }

            return assignments;
        }

        /// <summary>
        /// Same pattern as FindAssignmentTemplates, but it fetches the live assignments of the
        /// incident by its id.
        /// </summary>
        private AssignmentCollection FindAssignments(DBSession dbSession, Incident incident)
        {
            AssignmentCollection assignments = null;

            using (TrackIt.Business.HelpDesk.HelpDesk helpDesk = HelpDeskFactory.GetInstance(dbSession.Credentials))
            {
                assignments = helpDesk.FindAllAssignments(dbSession, incident.Id);
            }

            return assignments;
        }

        #endregion

        /// <summary>
        /// The setter is internal, so only code in this assembly chooses the creation strategy.
        /// </summary>
        public InstanceCreationStrategyType CreationStrategyType {
            get {
                return _creationStrategyType;
            }

            internal set {
                _creationStrategyType = value;
            }
        }

        /// <summary>
        /// Clearing the flag first lets OnInit run its body again instead of returning early.
        /// </summary>
        public override void OnReinit(object initData)
        {
            Log.InfoForce(ChangeManagement.ServiceLoggingCategory, "Reinitializing ChangeManagement Service...");

            _isInitialized = false;

            OnInit(initData);
        }

        public override AbstractChangeManagementObserver Observer  {
            [DebuggerNonUserCode()]
            get {
                return _observer;
            }

            [DebuggerNonUserCode()]
            set {
                _observer = value;
            }
        }

        /// <summary>
        /// Always returns N/A; the setter has no body, so assigned values are ignored.
        /// </summary>
        public override string Host {
            [DebuggerNonUserCode()]
            get {
                return "N/A";
            }

            [DebuggerNonUserCode()]
            set {
        }
        }

        /// <summary>
        /// Always returns -1; the setter ignores the assigned value.
        /// </summary>
        [DebuggerNonUserCode()]
        public override int Port {
            [DebuggerNonUserCode()]
            get {
                return -1;
            }

            [DebuggerNonUserCode()]
                set {
            }
        }

        /// <summary>
        /// Only enabled policies are returned. Exceptions already derived from BaseException pass
        /// through unchanged, and anything else is wrapped in ChangeManagementException; the DAO
        /// wrappers below follow the same pattern.
        /// </summary>
        public override ChangeManagementPolicyCollection GetAllChangeManagementPolicies(DBSession session) {
            try
            {
                return ChangeManagementPolicyDAO.Instance().FindAllEnabledChangeManagementPolicies(session);
            }
            catch (BaseException) { throw; }
            catch (Exception ex)
            {
                throw new ChangeManagementException(ex);
            }
        }

        public override ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(DBSession session)
        {
            try
            {
                return ApprovalWorkflowDAO.Instance().GetAllInfos(session);
            }
            catch (BaseException) { throw; }
            catch (Exception ex)
            {
                throw new ChangeManagementException(ex);
            }
        }

        /// <summary>
        /// The id is typed object and handed to the DAO as it is.
        /// </summary>
        public override ChangeManagementPolicy GetChangeManagementPolicy(DBSession session, object id) {
            try
            {
                return ChangeManagementPolicyDAO.Instance().Retrieve(session, id);
            }
            catch (BaseException) { throw; }
            catch (Exception ex)
            {
                throw new ChangeManagementException(ex);
            }
        }

        public override IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids) {
            try
            {
                return RequestForChangeDAO.Instance().FindRequestForChangesByWorkOrderIdList(session, ids);
            }
            catch (BaseException) { throw; }
            catch (Exception ex)
            {
                throw new ChangeManagementException(ex);
            }
        }
        /// <summary>
        /// Delegates the count of decisions the reviewer can view to the DAO, with the same
        /// exception wrapping as above.
        /// </summary>
        public override int GetViewableDecisionCountForReviewer(DBSession session, int userId) {
            try
            {
                return DecisionDAO.Instance().GetViewableDecisionCountForReviewer(session, userId);
            }
            catch (BaseException) { throw; }
            catch (Exception ex)
            {
                throw new ChangeManagementException(ex);
            }
        }

        #region [Component SecurityCredentials Functions]

        /// <summary>
        /// Authenticates the component once and caches the credentials; later calls return the
        /// cached value without contacting the security service.
        /// </summary>
        [DebuggerNonUserCode()]
        internal SecurityCredentials GetComponentCredentials()
        {
            // Check to see if we already have generated the component credentials
            if (_generatedComponentCredentials != null)
            {
                return _generatedComponentCredentials;
            }

            // Retrieve the component credentials
            ComponentName componentName = CreateComponentName();

            using (Security security = SecurityFactory.GetInstance())
            {
                _generatedComponentCredentials = security.Authenticate(componentName);
            }

            return _generatedComponentCredentials;
        }

        [DebuggerNonUserCode()]
        internal SecurityCredentials GetClientCredentialsFromContext()
        {
            lock (ContextMapLock)
            {
                // Credentials are keyed by the current thread id, so an entry is visible only to
                // the thread that set it. A thread without an entry gets
                // CredentialsNotInContextException rather than null.
                int threadId = SystemUtility.CurrentThreadId;

                if (ThreadingContextMap.ContainsKey(threadId))
                {
                    return ThreadingContextMap[threadId];
                }
                else
                {
                    throw new CredentialsNotInContextException(CredentialsErrorCode.NoCredentialsInContext);
                }
            }
        }

        [DebuggerNonUserCode()]
        internal void SetClientCredentialsInContext(SecurityCredentials credentials)
        {
            lock (ContextMapLock)
            {
                // The map holds at most one entry per thread, so the newest credentials replace
                // any earlier ones.
                int threadId = SystemUtility.CurrentThreadId;

                if (ThreadingContextMap.ContainsKey(threadId))
                {
                    // Remove the client credentials for the thread if they are already there.
                    // This may happen if a SOAP call fails.
                    ThreadingContextMap.Remove(threadId);
                }

                ThreadingContextMap[threadId] = credentials;
            }
        }

        /// <summary>
        /// Counterpart to SetClientCredentialsInContext; if it is not called, the entry stays until
        /// the same thread id stores new credentials. It does nothing when the thread has no entry.
        /// </summary>
        [DebuggerNonUserCode()]
        internal void RemoveClientCredentialsFromContext()
        {
            lock (ContextMapLock)
            {
                int threadId = SystemUtility.CurrentThreadId;

                if (ThreadingContextMap.ContainsKey(threadId))
                {
                    ThreadingContextMap.Remove(threadId);
                }
            }
        }

        /// <summary>
        /// The password is derived from the component name by ComponentEncryption. Together, name
        /// and password form the identity passed to Authenticate in GetComponentCredentials.
        /// </summary>
        [DebuggerNonUserCode()]
        private ComponentName CreateComponentName()
        {
            // Define the name of the component for authenticating
            string componentNameString = "ChangeManagement";

            // Create the component password
            string componentPassword = ComponentEncryption.CreateComponentPassword(componentNameString);

            ComponentName componentName = new ComponentName(componentNameString, componentPassword);
            return componentName;
        }

        #endregion

        #region  [Framework Component interface functions]
            
        /// <summary>
        /// Returns null; no instance information is provided.
        /// </summary>
        public override InstanceInformation GetInstanceInformation()
        {
            return null;
        }

        public override void Dispose()
        {
            // Do nothing since the service does not control the state
        }
        #endregion
    }
}
