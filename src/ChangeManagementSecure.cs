/*
 * Wraps a ChangeManagementImpl so that each change-management operation runs with the caller's
 * SecurityCredentials placed in the implementation's context for exactly the length of that call.
 * Every method that takes credentials follows the same shape: it hands the credentials to the
 * implementation, forwards the remaining arguments unchanged, returns the implementation's result
 * or out values, and removes the credentials in a finally block whether the call returns or
 * throws. GetInstanceInformation and the lifecycle methods (OnInit, OnReinit, OnRegister,
 * OnRelease, OnDispose, Dispose) forward without touching credentials. After Dispose the wrapped
 * instance is dropped, so only the lifecycle methods, which check for null, stay usable.
 */
namespace TrackIt.Business.ChangeManagement.ChangeManagementImpl
{
	using System;
	using System.Diagnostics;
	using System.Collections;
	using System.Data;

	using TrackIt.Core.Configuration;
	using TrackIt.Core.Credential;
	using TrackIt.Core.DataAccess;
	using TrackIt.Core.Search;

	using TrackIt.Core.BOM.Administration;
	using TrackIt.Core.BOM.HelpDesk;
	using TrackIt.Core.BOM.ChangeManagement;
	using TrackIt.Framework.Component;

	/// <summary>
	/// The secure implementation of the component business object model.
	/// </summary>
	[DebuggerNonUserCode()]
	internal sealed class ChangeManagementSecure : IChangeManagementSecureDelegator, IDisposable
	{
		/// <summary>
		/// The single object every call is delegated to; it is set once by the constructor and
		/// cleared only by Dispose, after which the delegating methods would dereference null and
		/// throw NullReferenceException.
		/// </summary>
		private ChangeManagementImpl impl;

		/// <summary>
		/// Stores the implementation as given, with no null check, so the caller owns the choice of
		/// which instance this wrapper fronts.
		/// </summary>
		internal ChangeManagementSecure(ChangeManagementImpl impl)
		{
			this.impl = impl;
		}

		[DebuggerNonUserCode()]
		public bool HasPendingRequestForChange(SecurityCredentials credentials,
		                                       DBSession dbSession,
		                                       int workOrderId)
		{
			// The credentials are set inside the try rather than before it, so even if setting
			// them throws part-way, the finally block still asks the implementation to remove
			// them.
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				// The result is computed while the credentials are in context; the finally block
				// then runs before the value reaches the caller, so the context is already cleared
				// when the caller sees it.
				return impl.HasPendingRequestForChange(dbSession,
				                                       workOrderId);
			}
			finally
			{
				// Running in finally keeps credentials from one call from lingering into the next
				// call on the same implementation, including when the forwarded call throws.
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public bool IsChangeControlled(SecurityCredentials credentials,
		                               DBSession dbSession,
		                               int workOrderId)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				// This overload looks the work order up by its id; the next overload takes an
				// already loaded WorkOrder, and both reach the implementation with the same
				// credentials handling.
				return impl.IsChangeControlled(dbSession,
				                               workOrderId);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public bool IsChangeControlled(SecurityCredentials credentials,
		                               DBSession dbSession,
		                               WorkOrder workOrder)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				return impl.IsChangeControlled(dbSession,
				                               workOrder);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public bool IsChangeControlled(SecurityCredentials credentials,
		                               DBSession dbSession,
		                               int workOrderId,
		                               out RequestForChange requestForChange)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				// The out parameter is passed straight through, so whatever the implementation
				// assigns is what the caller receives; if the implementation throws, the caller
				// gets the exception rather than a value.
				return impl.IsChangeControlled(dbSession,
				                               workOrderId,
				                               out requestForChange);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public bool IsChangeControlled(SecurityCredentials credentials,
		                               DBSession dbSession,
		                               WorkOrder workOrder,
		                               out RequestForChange requestForChange)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				return impl.IsChangeControlled(dbSession,
				                               workOrder,
				                               out requestForChange);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public bool TryGetPolicy(SecurityCredentials credentials,
		                         DBSession dbSession,
		                         WorkOrder workOrder,
		                         out ChangeManagementPolicy matchingPolicy)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				// Try pattern: the boolean says whether a policy matched, and matchingPolicy
				// carries the match as assigned by the implementation.
				return impl.TryGetPolicy(dbSession,
				                         workOrder,
				                         out matchingPolicy);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}
	
		[DebuggerNonUserCode()]
		public bool TryGetPolicy(SecurityCredentials credentials,
		                         DBSession dbSession,
		                         IWorkOrderPolicyFields workOrderPolicyFields,
		                         out ChangeManagementPolicy matchingChangeManagementPolicy)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				// Same lookup as the WorkOrder overload, but driven by an IWorkOrderPolicyFields
				// value, so a policy can be matched from those fields without passing a full
				// WorkOrder.
				return impl.TryGetPolicy(dbSession,
				                                      workOrderPolicyFields,
				                                      out matchingChangeManagementPolicy);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}
		
		[DebuggerNonUserCode()]
		public void ApplyPolicy(SecurityCredentials credentials,
		                        DBSession dbSession, 
		                        WorkOrder workOrder,
		                        ChangeManagementPolicy changeManagementPolicy)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				// Returns nothing; any failure in applying the policy surfaces only as an
				// exception, after the credentials have been removed.
				impl.ApplyPolicy(dbSession,
				                                  workOrder,
				                                  changeManagementPolicy);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public void ApproveRequestForChange(SecurityCredentials credentials,
		                                    DBSession dbSession,
		                                    int decisionId,
		                                    int userId,
		                                    string noteCreatedBy,
		                                    string noteText)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// This overload forwards a note text along with the note author; the overload
				// below forwards only the author.
				impl.ApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public void ApproveRequestForChange(SecurityCredentials credentials,
		                                    DBSession dbSession,
		                                    int decisionId,
		                                    int userId,
		                                    string noteCreatedBy)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Identical to the overload above except that no note text is forwarded.
				impl.ApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public RequestForChange GetRequestForChange(SecurityCredentials credentials,
		                                            DBSession dbSession,
		                                            WorkOrder workOrder)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				return impl.GetRequestForChange(dbSession,
				                                workOrder);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public RequestForChange GetRequestForChange(SecurityCredentials credentials,
		                                            DBSession dbSession,
		                                            int requestForChangeId)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				return impl.GetRequestForChange(dbSession,
				                                requestForChangeId);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public void RejectRequestForChange(SecurityCredentials credentials,
		                                   DBSession dbSession,
		                                   int decisionId,
		                                   int userId,
		                                   string noteCreatedBy,
		                                   string noteText)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Takes the same arguments as the five-argument approval overload, so callers
				// switch between approval and rejection by method, not by parameters.
				impl.RejectRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public void RespondToInformationRequest(SecurityCredentials credentials,
		                                        DBSession dbSession,
		                                        int decisionId,
		                                        string noteCreatedBy,
		                                        string noteText)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Unlike RequestInformation, no user id is forwarded here; only the decision and
				// the note author and text.
				impl.RespondToInformationRequest(dbSession, decisionId, noteCreatedBy, noteText);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public void RequestInformation(SecurityCredentials credentials,
		                               DBSession dbSession,
		                               int decisionId,
		                               int userId,
		                               string noteCreatedBy,
		                               string noteText)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// The user id travels with the note, matching the argument order of the approve
				// and reject calls.
				impl.RequestInformation(dbSession, decisionId, userId, noteCreatedBy, noteText);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

        [DebuggerNonUserCode()]
        public void SendReviewersManualEmail(SecurityCredentials credentials,
                                             DBSession dbSession, int requestForChangeId)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                
                // Keyed by a request-for-change id, whereas SendReviewerManualEmail below is keyed
                // by a single decision id.
                impl.SendReviewersManualEmail(dbSession, requestForChangeId);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        [DebuggerNonUserCode()]
        public void SendReviewerManualEmail(SecurityCredentials credentials,
                                            DBSession dbSession, int decisionId)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);
                
                impl.SendReviewerManualEmail(dbSession, decisionId);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

        [DebuggerNonUserCode()]
        public void ReassignDecisionReviewer(SecurityCredentials credentials, DBSession dbSession, int decisionId, User user)
        {
            try
            {
                impl.SetClientCredentialsInContext(credentials);

                // The new reviewer is passed as a User object together with the decision id it
                // applies to.
                impl.ReassignDecisionReviewer(dbSession, decisionId, user);
            }
            finally
            {
                impl.RemoveClientCredentialsFromContext();
            }
        }

		[DebuggerNonUserCode()]
		public void CancelRequestForChange(SecurityCredentials credentials,
		                                   DBSession dbSession,
		                                   RequestForChange requestForChange)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Takes the loaded RequestForChange object rather than an id.
				impl.CancelRequestForChange(dbSession, requestForChange);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public bool IsChangeReviewerOnPolicy(SecurityCredentials credentials, DBSession dbSession, User user)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Asks about a User, not about a work order, so no work order id is involved.
				return impl.IsChangeReviewerOnPolicy(dbSession, user);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}
		
		[DebuggerNonUserCode()]
		public bool HasAssignmentsMatchingPolicies(SecurityCredentials credentials,
		                                           DBSession dbSession,
		                                           IncidentTemplate incidentTemplate,
		                                           out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByAssignmentTemplate)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// The out collection is keyed by assignment templates of the incident template, as
				// its parameter name shows, and is passed through as the implementation fills it.
				return impl.HasAssignmentsMatchingPolicies(dbSession,
				                                           incidentTemplate,
				                                           out changeManagementPoliciesByAssignmentTemplate);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}
		
		[DebuggerNonUserCode()]
		public bool HasMatchingPolicies(SecurityCredentials credentials,
		                                DBSession dbSession,
		                                WorkOrder workOrder,
		                                bool checkAssignments,
		                                out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				// checkAssignments is forwarded unchanged; the wrapper does not interpret it.
				return impl.HasMatchingPolicies(dbSession,
				                                workOrder,
				                                checkAssignments,
				                                out changeManagementPoliciesByWorkOrder);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

        [DebuggerNonUserCode()]
		public ChangeManagementPolicy BuildChangeManagementPolicy(SecurityCredentials credentials)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);
				
				// No DBSession is involved, yet the credentials are still placed in context around
				// the call.
				return impl.BuildChangeManagementPolicy();
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public void PersistChangeManagementPolicy(SecurityCredentials credentials,
		                                          DBSession dbSession,
		                                          ChangeManagementPolicy changeManagementPolicy)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Persist and Delete below share the same shape: session plus the policy object,
				// with no return value.
				impl.PersistChangeManagementPolicy(dbSession, changeManagementPolicy);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public void DeleteChangeManagementPolicy(SecurityCredentials credentials,
		                                         DBSession dbSession,
		                                         ChangeManagementPolicy changeManagementPolicy)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				impl.DeleteChangeManagementPolicy(dbSession, changeManagementPolicy);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public Decision GetDecision(SecurityCredentials credentials,
		                            DBSession dbSession,
		                            int decisionId)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Returns whatever Decision the implementation produces for the id, with no checks
				// added here.
				return impl.GetDecision(dbSession, decisionId);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public SearchHandler SearchChangeManagement(SecurityCredentials credentials,
		                                            DBSession session,
		                                            string searchTerms)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// The SearchHandler returned here is the input GetChangeManagementSearchResults
				// expects, so callers run the search first and then fetch its results, each call
				// setting its own credentials.
				return impl.SearchChangeManagement(session, searchTerms);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public DataSet GetChangeManagementSearchResults(SecurityCredentials credentials,
		                                                DBSession session,
		                                                SearchHandler searchHandler)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Takes the handler from SearchChangeManagement and returns the results as a
				// DataSet.
				return impl.GetChangeManagementSearchResults(session, searchHandler);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public TrackIt.Core.BOM.Notification.Message BuildManualNotificationMessageFromTemplate(SecurityCredentials credentials, DBSession session, RequestForChange rfc, Decision decision)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Builds a notification message from a request for change and one of its
				// decisions; the message type comes from the Notification namespace, written here
				// in full.
				return impl.BuildManualNotificationMessageFromTemplate(session, rfc, decision);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public string GetRequestForChangePreview(SecurityCredentials credentials,
		                                         DBSession dbSession,
		                                         int id)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// The int id is forwarded unchanged; the wrapper does not say whether it is a
				// request-for-change id beyond the method name.
				return impl.GetRequestForChangePreview(dbSession, id);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public string GetChangeManagementPolicyPreview(SecurityCredentials credentials,
		                                               ChangeManagementPolicy policy)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Like BuildChangeManagementPolicy, this runs without a DBSession, working only on
				// the policy passed in.
				return impl.GetChangeManagementPolicyPreview(policy);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public ChangeManagementPolicyCollection GetAllChangeManagementPolicies(SecurityCredentials credentials, DBSession session)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				return impl.GetAllChangeManagementPolicies(session);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(SecurityCredentials credentials, DBSession session)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Returns the approval workflow information collection produced by the
				// implementation.
				return impl.GetAllApprovalWorkflowInfos(session);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public ChangeManagementPolicy GetChangeManagementPolicy(SecurityCredentials credentials, DBSession session, object id)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// The id is typed as object and forwarded without conversion, so its expected
				// runtime type is whatever the implementation accepts.
				return impl.GetChangeManagementPolicy(session, id);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public IList FindRequestForChangesByWorkOrderIdList(SecurityCredentials credentials, DBSession session, IList ids)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Both the id list and the result are untyped IList values, passed through as the
				// implementation gives them.
				return impl.FindRequestForChangesByWorkOrderIdList(session, ids);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		[DebuggerNonUserCode()]
		public int GetViewableDecisionCountForReviewer(SecurityCredentials credentials, DBSession session, int userId)
		{
			try
			{
				impl.SetClientCredentialsInContext(credentials);

				// Forwards the user id and returns the count computed by the implementation.
				return impl.GetViewableDecisionCountForReviewer(session, userId);
			}
			finally
			{
				impl.RemoveClientCredentialsFromContext();
			}
		}

		/// <summary>
		/// Forwarded with no credentials placed in context and no try/finally, unlike the
		/// operations above.
		/// </summary>
		public InstanceInformation GetInstanceInformation()
		{
			return impl.GetInstanceInformation();
		}

		public void Dispose()
		{
			// The null check makes Dispose safe to call more than once: after the first call impl
			// is null and later calls do nothing.
			if(impl != null)
			{
				// Only an implementation whose creation strategy is Temporary is told to dispose;
				// for any other strategy the wrapper just lets go of its reference and leaves the
				// instance alive.
				if(impl.CreationStrategyType == InstanceCreationStrategyType.Temporary)
				{
					impl.OnDispose();
				}
				// Cleared in both cases so this wrapper can no longer reach the implementation.
				impl = null;
			}
		}

		/// <summary>
		/// Initialisation is not forwarded; the implementation arrives already built through the
		/// constructor.
		/// </summary>
		public void OnInit(object initData)
		{
		}

		public void OnReinit(object initData)
		{
			// Guarded so a reinit after Dispose is ignored rather than throwing.
			if(impl != null)
			{
				impl.OnReinit(initData);
			}
		}

		public void OnRegister()
		{
			if(impl != null)
			{
				// Guarded the same way; after Dispose registration has no effect.
				impl.OnRegister();
			}
		}

		public void OnDispose()
		{
			// Routes the lifecycle dispose through Dispose, so the Temporary check and the
			// clearing of impl apply on both paths.
			this.Dispose();
		}

		public void OnRelease()
		{
			if(impl != null)
			{
				// Forwards release only while an implementation is still held; unlike Dispose it
				// leaves impl in place.
				impl.OnRelease();
			}
		}
	}
}
