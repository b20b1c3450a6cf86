/*
 * Wraps a change-management implementation as a local component. Each public operation times
 * itself with Log.TraceIn and Log.TraceOut, calls the optional Observer's Pre hook, forwards to
 * the interceptor, calls the Post hook and returns the interceptor's result. OnInit must run
 * first: it obtains a ChangeManagementImpl through a creation strategy chosen from configuration,
 * wraps it in a ChangeManagementSecure delegator and hands that delegator to a new interceptor.
 * The strategy, implementation class name and instance information are statics shared by every
 * instance and are set up once under ObjectLock. BaseException failures pass through unchanged,
 * while any other exception is wrapped in ChangeManagementException.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;

using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Search;
using TrackIt.Framework.Component;
using TrackIt.Framework.ErrorHandling;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;


namespace TrackIt.Business.ChangeManagement.ChangeManagementImpl
{
  /// <summary>
  /// This class serves as a hook to be able to add business rule checks / exception handling / logging / etc. at a single concrete point in the stack
  /// </summary>
  [System.Diagnostics.DebuggerNonUserCode]
  public sealed class ChangeManagementLocal : ChangeManagement     
  {
    /// <summary>
    /// Makes Dispose(bool) run OnDispose at most once, whether it is reached through Dispose or the
    /// finalizer. Calling OnDispose directly does not set it, so a later Dispose calls OnDispose
    /// again, where the null interceptor makes the call do nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Taken from OnInit's initData. It is passed to the interceptor and to implementation
    /// instances created with the singleton or always-create strategy, and to the singleton again
    /// in OnReinit.
    /// </summary>
    private SecurityCredentials _credentials;

    /// <summary>
    /// Target of every forwarded call. It is set only in InitializeInterceptorInstance and reset to
    /// null by OnDispose, so a call before OnInit or after OnDispose throws a
    /// NullReferenceException, which the catch blocks wrap in ChangeManagementException.
    /// </summary>
    private ChangeManagementInterceptor _interceptor;

    // Null if not set
    private AbstractChangeManagementObserver _observer;

    /// <summary>
    /// Static, shared by all instances. It is read from the deployment configuration the first time
    /// GetImplementationInstance completes setup, and it is the key for every
    /// CreationStrategy.GetInstance call.
    /// </summary>
    private static string ImplementationClassName;

    /// <summary>
    /// Static cache filled by the first GetInstanceInformation call on any instance and returned
    /// unchanged by every later call.
    /// </summary>
    private static InstanceInformation InstanceInfo;

    /// <summary>
    /// One lock for all instances. It guards strategy setup, singleton reinitialization and the
    /// interceptor's register, dispose and release calls.
    /// </summary>
    private static object ObjectLock = new Object();

    /// <summary>
    /// Built once by reflection from the class named in the component framework configuration. It
    /// decides whether GetInstance returns a shared ChangeManagementImpl or another one.
    /// </summary>
    private static IInstanceCreationStrategy CreationStrategy;

    /// <summary>
    /// Copied onto every ChangeManagementImpl that GetImplementationInstance returns, whichever
    /// path produced it.
    /// </summary>
    private static InstanceCreationStrategyType CreationStrategyType;

    /// <summary>
    /// Set to true only after setup finishes without an exception, so a failed setup is retried on
    /// the next initialization. It is read outside the lock as the first check of a double-checked
    /// pattern.
    /// </summary>
    private static bool IsCreationStrategyInitialized;

    /// <summary>
    /// Static, so shared across instances: a failed OnDispose clears it to suppress further
    /// warnings, and a later successful OnDispose on any instance sets it again.
    /// </summary>
    private static bool _logOnDisposeError = true;

    /// <summary>
    /// Same run-of-failures logging rule as _logOnDisposeError, but for OnRelease, and tracked
    /// independently of it.
    /// </summary>
    private static bool _logOnReleaseError = true;

    /// <summary>
    /// Per-instance cache behind ImplementationAssemblyVersion; null means the version has not been
    /// read yet.
    /// </summary>
    private string _implementationAssemblyVersion;

    /// <summary>
    /// When null, every operation skips both hooks. OnDispose sets it back to null, so an observer
    /// must be assigned again if the object is reused after disposal.
    /// </summary>
    public override AbstractChangeManagementObserver Observer
    {
      get { return _observer; }
      set { _observer = value; }
    }    

    /// <summary>
    /// Reports the name of the machine running the code; assignments are ignored.
    /// </summary>
    public override string Host
    {
      get { return System.Environment.MachineName; }
      set {}
    }
    
    /// <summary>
    /// Always returns -1, and assignments are ignored.
    /// </summary>
    public override int Port
    {
      get { return -1; }
      set {}
    }

    /// <summary>
    /// Filled lazily and stored in a static, so the implementation class name and assembly version
    /// seen by the first caller stay fixed for all later calls. If this runs before any setup,
    /// ImplementationClassName is still null, and that null stays in the cached information.
    /// </summary>
    public override InstanceInformation GetInstanceInformation()
    {
      if (InstanceInfo == null)
      {
        InstanceInfo = new InstanceInformation("N/A", "ChangeManagement", "Component", "N/A", @"localhost", "N/A", "N/A", 
                                               ImplementationClassName, ComponentInstanceType.Local.ToString(),
                                               ImplementationAssemblyVersion);
      }
      return InstanceInfo;
    }


    /// <summary>
    /// Read once per instance through SystemUtility, based on this object, then reused from
    /// _implementationAssemblyVersion.
    /// </summary>
    private string ImplementationAssemblyVersion
    {
      get
      {
        if (_implementationAssemblyVersion == null)
          _implementationAssemblyVersion = SystemUtility.GetAssemblyVersionAsString(this);
        return _implementationAssemblyVersion;
      }
    }

    /// <summary>
    /// Performs no setup: _interceptor starts null, so OnInit has to be called before any
    /// operation.
    /// </summary>
    public ChangeManagementLocal(){}

    /// <summary>
    /// Finalizer path. It runs only if Dispose was not called first, because Dispose suppresses
    /// finalization; the OnDispose it triggers takes ObjectLock on the finalizer thread.
    /// </summary>
    ~ChangeManagementLocal()
    {
      Dispose(false);
    }
    #region ChangeManagement 
    /// <summary>
    /// Pattern shared by every operation below. The Stopwatch from TraceIn is handed to TraceOut,
    /// the Pre hook runs before the interceptor and the Post hook after it. If the Pre hook or the
    /// interceptor throws, neither the Post hook nor TraceOut runs. BaseException-derived errors
    /// are rethrown as they are, and anything else is wrapped in ChangeManagementException with the
    /// original as its inner cause.
    /// </summary>
    public override bool HasPendingRequestForChange(DBSession dbSession, int workOrderId)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreHasPendingRequestForChange(dbSession, workOrderId);
        bool result = _interceptor.HasPendingRequestForChange(dbSession, workOrderId);
        if (Observer != null)
          Observer.PostHasPendingRequestForChange(dbSession, workOrderId);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Overloads taking an id and taking a WorkOrder reach separate Pre and Post overloads on the
    /// observer, so an observer sees only the form the caller used.
    /// </summary>
    public override bool IsChangeControlled(DBSession dbSession, int workOrderId)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreIsChangeControlled(dbSession, workOrderId);
        bool result = _interceptor.IsChangeControlled(dbSession, workOrderId);
        if (Observer != null)
          Observer.PostIsChangeControlled(dbSession, workOrderId);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    public override bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreIsChangeControlled(dbSession, workOrder);
        bool result = _interceptor.IsChangeControlled(dbSession, workOrder);
        if (Observer != null)
          Observer.PostIsChangeControlled(dbSession, workOrder);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }

    }

    /// <summary>
    /// Out-parameter flow. Pre receives requestForChange as out and has to assign it, but the
    /// interceptor call then overwrites that value. Post receives it by ref and may replace what
    /// the caller finally gets. With no observer, the caller gets exactly the interceptor's
    /// RequestForChange. The returned bool always comes from the interceptor.
    /// </summary>
    public override bool IsChangeControlled(DBSession dbSession, int workOrderId, out RequestForChange requestForChange)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
        Observer.PreIsChangeControlled(dbSession,workOrderId,out requestForChange);
      // Any value the Pre hook placed in requestForChange is discarded by this assignment.
      bool result = _interceptor.IsChangeControlled(dbSession,workOrderId,out requestForChange);
        if (Observer != null)
        Observer.PostIsChangeControlled(dbSession,workOrderId,ref requestForChange);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Same out-then-ref flow as the id overload, keyed by the WorkOrder object instead of its id.
    /// </summary>
    public override bool IsChangeControlled(DBSession dbSession, WorkOrder workOrder, out RequestForChange requestForChange)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreIsChangeControlled(dbSession, workOrder, out requestForChange);
        bool result = _interceptor.IsChangeControlled(dbSession, workOrder, out requestForChange);
        if (Observer != null)
          Observer.PostIsChangeControlled(dbSession, workOrder, ref requestForChange);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// The returned bool is always the interceptor's. Only matchingPolicy can be changed
    /// afterwards, by the Post hook through its ref parameter.
    /// </summary>
    public override bool TryGetPolicy(DBSession dbSession, WorkOrder workOrder, out ChangeManagementPolicy matchingPolicy)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        
        if (Observer != null)
          Observer.PreTryGetPolicy(dbSession,workOrder,out matchingPolicy);
      bool result = _interceptor.TryGetPolicy(dbSession,workOrder,out matchingPolicy);
        if (Observer != null)
          Observer.PostTryGetPolicy(dbSession,workOrder,ref matchingPolicy);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }

    }

    /// <summary>
    /// Same flow as the WorkOrder overload, but matching is on IWorkOrderPolicyFields, so the
    /// observer receives those fields rather than a WorkOrder.
    /// </summary>
    public override bool TryGetPolicy(DBSession dbSession, IWorkOrderPolicyFields workOrderPolicyFields, out ChangeManagementPolicy matchingChangeManagementPolicy)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        
        if (Observer != null)
          Observer.PreTryGetPolicy(dbSession,workOrderPolicyFields,out matchingChangeManagementPolicy);
      bool result = _interceptor.TryGetPolicy(dbSession,workOrderPolicyFields,out matchingChangeManagementPolicy);
        if (Observer != null)
          Observer.PostTryGetPolicy(dbSession,workOrderPolicyFields,ref matchingChangeManagementPolicy);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Has no result. The policy is applied by the interceptor between the hooks, and
    /// PostApplyPolicy runs only if that call returned normally.
    /// </summary>
    public override void ApplyPolicy(DBSession dbSession, WorkOrder workOrder, ChangeManagementPolicy changeManagementPolicy)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
        Observer.PreApplyPolicy(dbSession,workOrder, changeManagementPolicy);
      _interceptor.ApplyPolicy(dbSession,workOrder, changeManagementPolicy);
        if (Observer != null)
        Observer.PostApplyPolicy(dbSession,workOrder, changeManagementPolicy);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Five-argument form with noteText. The four-argument overload below reaches different
    /// observer and interceptor overloads, so an observer hooking one form does not see calls to
    /// the other.
    /// </summary>
    public override void ApproveRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy,
                                                 string noteText)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
        _interceptor.ApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
        if (Observer != null)
          Observer.PostApproveRequestForChange(dbSession, decisionId, userId, noteCreatedBy, noteText);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Form without noteText. Its hooks are the four-argument observer overloads, separate from
    /// those of the five-argument form above.
    /// </summary>
    public override void ApproveRequestForChange(DBSession dbSession,int decisionId,int userId,string noteCreatedBy)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
        Observer.PreApproveRequestForChange(dbSession,decisionId,userId,noteCreatedBy);
      _interceptor.ApproveRequestForChange(dbSession,decisionId,userId,noteCreatedBy);
        if (Observer != null)
        Observer.PostApproveRequestForChange(dbSession,decisionId,userId,noteCreatedBy);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// The Post hook receives only the inputs, not the RequestForChange, so it can neither see nor
    /// replace what is returned.
    /// </summary>
    public override RequestForChange GetRequestForChange(DBSession dbSession, WorkOrder workOrder)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
        Observer.PreGetRequestForChange(dbSession,workOrder);
      RequestForChange result = _interceptor.GetRequestForChange(dbSession,workOrder);
        if (Observer != null)
        Observer.PostGetRequestForChange(dbSession,workOrder);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Looks the request up by its id rather than through a WorkOrder; the flow is otherwise the
    /// same as the overload above.
    /// </summary>
    public override RequestForChange GetRequestForChange(DBSession dbSession, int requestForChangeId)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetRequestForChange(dbSession, requestForChangeId);
        RequestForChange result = _interceptor.GetRequestForChange(dbSession, requestForChangeId);
        if (Observer != null)
          Observer.PostGetRequestForChange(dbSession, requestForChangeId);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Mirrors the five-argument ApproveRequestForChange, but calls the Reject hooks and the
    /// interceptor's reject method.
    /// </summary>
    public override void RejectRequestForChange(DBSession dbSession, int decisionId, int userId, string noteCreatedBy,
                                                string noteText)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreRejectRequestForChange(dbSession,decisionId, userId, noteCreatedBy, noteText);
        _interceptor.RejectRequestForChange(dbSession,decisionId, userId, noteCreatedBy, noteText);
        if (Observer != null)
          Observer.PostRejectRequestForChange(dbSession,decisionId, userId, noteCreatedBy, noteText);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Takes no userId, unlike the approve, reject and request-information calls; only the decision
    /// id and the note data are forwarded.
    /// </summary>
    public override void RespondToInformationRequest(DBSession dbSession, int decisionId, string noteCreatedBy,
                                                    string noteText)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreRespondToInformationRequest(dbSession, decisionId, noteCreatedBy, noteText);
        _interceptor.RespondToInformationRequest(dbSession, decisionId, noteCreatedBy, noteText);
        if (Observer != null)
          Observer.PostRespondToInformationRequest(dbSession, decisionId, noteCreatedBy, noteText);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Same shape as the approve and reject calls, forwarding decisionId, userId and the note data
    /// unchanged to both hooks and the interceptor.
    /// </summary>
    public override void RequestInformation(DBSession dbSession, int decisionId, int userId, string noteCreatedBy,
                                          string noteText)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreRequestInformation(dbSession, decisionId, userId, noteCreatedBy, noteText);
        _interceptor.RequestInformation(dbSession, decisionId, userId, noteCreatedBy, noteText);
        if (Observer != null)
          Observer.PostRequestInformation(dbSession, decisionId, userId, noteCreatedBy, noteText);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    #region Email

    /// <summary>
    /// Keyed by the request id. SendReviewerManualEmail below is keyed by a single decision id and
    /// has its own hooks.
    /// </summary>
    public override void SendReviewersManualEmail(DBSession dbSession, int requestForChangeId)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreSendReviewersManualEmail(dbSession, requestForChangeId);
        _interceptor.SendReviewersManualEmail(dbSession, requestForChangeId);
        if (Observer != null)
          Observer.PostSendReviewersManualEmail(dbSession, requestForChangeId);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Per-decision form of the manual email. Nothing here sends mail itself; the interceptor does
    /// the work between the hooks.
    /// </summary>
    public override void SendReviewerManualEmail(DBSession dbSession, int decisionId)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreSendReviewerManualEmail(dbSession, decisionId);
        _interceptor.SendReviewerManualEmail(dbSession, decisionId);
        if (Observer != null)
          Observer.PostSendReviewerManualEmail(dbSession, decisionId);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    #endregion

    /// <summary>
    /// The User object is forwarded as given; the Post hook runs only after the interceptor's
    /// reassignment returned normally.
    /// </summary>
    public override void ReassignDecisionReviewer(DBSession dbSession, int decisionId, User user)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreReassignDecisionReviewer(dbSession, decisionId, user);
        _interceptor.ReassignDecisionReviewer(dbSession, decisionId, user);
        if (Observer != null)
          Observer.PostReassignDecisionReviewer(dbSession, decisionId, user);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// The RequestForChange is passed unchanged to both hooks and the interceptor; a failure in the
    /// cancel skips the Post hook and the trace-out.
    /// </summary>
    public override void CancelRequestForChange(DBSession dbSession, RequestForChange requestForChange)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreCancelRequestForChange(dbSession, requestForChange);
        _interceptor.CancelRequestForChange(dbSession, requestForChange);
        if (Observer != null)
          Observer.PostCancelRequestForChange(dbSession, requestForChange);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException) { throw; }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }

    }

    /// <summary>
    /// Returns the interceptor's answer; the observer hooks receive the same session and user but
    /// cannot alter the result.
    /// </summary>
    public override bool IsChangeReviewerOnPolicy(DBSession dbSession,User user)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
        Observer.PreIsChangeReviewerOnPolicy(dbSession, user);
      bool result = _interceptor.IsChangeReviewerOnPolicy(dbSession, user);
        if (Observer != null)
        Observer.PostIsChangeReviewerOnPolicy(dbSession, user);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Follows the out-then-ref flow. The Post hook can replace the policies collection returned
    /// through the out parameter, but not the bool.
    /// </summary>
    public override bool HasAssignmentsMatchingPolicies(DBSession dbSession, IncidentTemplate incidentTemplate,
                                                        out ChangeManagementPoliciesByWorkOrder
                                                          changeManagementPoliciesByAssignmentTemplate)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreHasAssignmentsMatchingPolicies(dbSession, incidentTemplate,
                                                     out changeManagementPoliciesByAssignmentTemplate);
        bool result = _interceptor.HasAssignmentsMatchingPolicies(dbSession, incidentTemplate,
                                                                  out changeManagementPoliciesByAssignmentTemplate);
        if (Observer != null)
          Observer.PostHasAssignmentsMatchingPolicies(dbSession, incidentTemplate,
                                                      ref changeManagementPoliciesByAssignmentTemplate);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// checkAssignments is forwarded unchanged to both hooks and the interceptor; this wrapper does
    /// not read it.
    /// </summary>
    public override bool HasMatchingPolicies(DBSession dbSession, WorkOrder workOrder, bool checkAssignments,
                                             out ChangeManagementPoliciesByWorkOrder changeManagementPoliciesByWorkOrder)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreHasMatchingPolicies(dbSession, workOrder, checkAssignments, out changeManagementPoliciesByWorkOrder);
        bool result = _interceptor.HasMatchingPolicies(dbSession, workOrder, checkAssignments, out changeManagementPoliciesByWorkOrder);
        if (Observer != null)
          Observer.PostHasMatchingPolicies(dbSession, workOrder, checkAssignments, ref changeManagementPoliciesByWorkOrder);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Takes no session, so it is the only operation whose hooks receive no arguments at all.
    /// </summary>
    public override ChangeManagementPolicy BuildChangeManagementPolicy()
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreBuildChangeManagementPolicy();
        ChangeManagementPolicy result = _interceptor.BuildChangeManagementPolicy();
        if (Observer != null)
          Observer.PostBuildChangeManagementPolicy();
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException) { throw; }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }
    
    /// <summary>
    /// Persisting is done by the interceptor; the observer is told before and, if persisting
    /// returned normally, after.
    /// </summary>
    public override void PersistChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PrePersistChangeManagementPolicy(dbSession, changeManagementPolicy);
      _interceptor.PersistChangeManagementPolicy(dbSession,changeManagementPolicy);
        if (Observer != null)
          Observer.PostPersistChangeManagementPolicy(dbSession, changeManagementPolicy);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Same flow as PersistChangeManagementPolicy, with the delete hooks and the interceptor's
    /// delete method.
    /// </summary>
    public override void DeleteChangeManagementPolicy(DBSession dbSession, ChangeManagementPolicy changeManagementPolicy)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreDeleteChangeManagementPolicy(dbSession, changeManagementPolicy);
      _interceptor.DeleteChangeManagementPolicy(dbSession,changeManagementPolicy);
        if (Observer != null)
          Observer.PostDeleteChangeManagementPolicy(dbSession, changeManagementPolicy);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// As with the other getters, the Post hook sees only the session and id, not the returned
    /// Decision.
    /// </summary>
    public override Decision GetDecision(DBSession dbSession, int decisionId)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetDecision(dbSession, decisionId);
      Decision result = _interceptor.GetDecision(dbSession,decisionId);
        if (Observer != null)
          Observer.PostGetDecision(dbSession, decisionId);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Returns a SearchHandler of the kind GetChangeManagementSearchResults takes to produce a
    /// DataSet. Each of the two calls goes through its own pair of hooks.
    /// </summary>
    public override SearchHandler SearchChangeManagement(DBSession session, string searchTerms)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreSearchChangeManagement(session, searchTerms);
        SearchHandler result = _interceptor.SearchChangeManagement(session, searchTerms);
        if (Observer != null)
          Observer.PostSearchChangeManagement(session, searchTerms);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// The DataSet comes straight from the interceptor; the observer is not given it.
    /// </summary>
    public override DataSet GetChangeManagementSearchResults(DBSession session, SearchHandler searchHandler)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetChangeManagementSearchResults(session, searchHandler);
        DataSet result = _interceptor.GetChangeManagementSearchResults(session, searchHandler);
        if (Observer != null)
          Observer.PostGetChangeManagementSearchResults(session, searchHandler);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }


    /// <summary>
    /// Both the RequestForChange and the Decision are forwarded unchanged; the built Message is
    /// returned without passing through the observer.
    /// </summary>
    public override Message BuildManualNotificationMessageFromTemplate(DBSession session, RequestForChange rfc, 
                                                                        Decision decision)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreBuildManualNotificationMessageFromTemplate(session, rfc, decision);
        Message result = _interceptor.BuildManualNotificationMessageFromTemplate(session, rfc, decision);
        if (Observer != null)
          Observer.PostBuildManualNotificationMessageFromTemplate(session, rfc, decision);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// id is forwarded unchanged; the preview string comes from the interceptor as is.
    /// </summary>
    public override string GetRequestForChangePreview(DBSession dbSession, int id)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetRequestForChangePreview(dbSession, id);
        string result = _interceptor.GetRequestForChangePreview(dbSession, id);
        if (Observer != null)
          Observer.PostGetRequestForChangePreview(dbSession, id);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Needs no session, only the policy, which is forwarded to both hooks and the interceptor.
    /// </summary>
    public override string GetChangeManagementPolicyPreview(ChangeManagementPolicy policy)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetChangeManagementPolicyPreview(policy);
        string result = _interceptor.GetChangeManagementPolicyPreview(policy);
        if (Observer != null)
          Observer.PostGetChangeManagementPolicyPreview(policy);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Returns the interceptor's collection directly; the hooks receive only the session.
    /// </summary>
    public override ChangeManagementPolicyCollection GetAllChangeManagementPolicies(DBSession session)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetAllChangeManagementPolicies(session);
        ChangeManagementPolicyCollection result = _interceptor.GetAllChangeManagementPolicies(session);
        if (Observer != null)
          Observer.PostGetAllChangeManagementPolicies(session);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Same flow as GetAllChangeManagementPolicies, for the approval workflow infos.
    /// </summary>
    public override ApprovalWorkflowInfoCollection GetAllApprovalWorkflowInfos(DBSession session)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetAllApprovalWorkflowInfos(session);
        ApprovalWorkflowInfoCollection result = _interceptor.GetAllApprovalWorkflowInfos(session);
        if (Observer != null)
          Observer.PostGetAllApprovalWorkflowInfos(session);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// id is typed object and passed on unchanged; this wrapper places no constraint on its type.
    /// </summary>
    public override ChangeManagementPolicy GetChangeManagementPolicy(DBSession session, object id)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetChangeManagementPolicy(session, id);
        ChangeManagementPolicy result = _interceptor.GetChangeManagementPolicy(session, id);
        if (Observer != null)
          Observer.PostGetChangeManagementPolicy(session, id);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Gets the Request for Changes by a list of WorkOrderIds.
    /// </summary>
    public override IList FindRequestForChangesByWorkOrderIdList(DBSession session, IList ids)
    {
      // Declared before the try and returned after it. Behaviour matches the other methods: any
      // exception leaves the method before result is read.
      IList result;
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreFindRequestForChangesByWorkOrderIdList(session, ids);
        result = _interceptor.FindRequestForChangesByWorkOrderIdList(session, ids);
        if (Observer != null)
          Observer.PostFindRequestForChangesByWorkOrderIdList(session, ids);
        Log.TraceOut(ServiceLoggingCategory, startTime);
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
      return result;
    }


    /// <summary>
    /// Returns the interceptor's count unchanged; the hooks receive the session and the user id.
    /// </summary>
    public override int GetViewableDecisionCountForReviewer(DBSession session, int userId)
    {
      try
      {
        Stopwatch startTime = Log.TraceIn(ServiceLoggingCategory);
        if (Observer != null)
          Observer.PreGetViewableDecisionCountForReviewer(session,userId);
        int result = _interceptor.GetViewableDecisionCountForReviewer(session,userId);
        if (Observer != null)
          Observer.PostGetViewableDecisionCountForReviewer(session,userId);
        Log.TraceOut(ServiceLoggingCategory, startTime);
        return result;
      }
      catch (BaseException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    #endregion

    #region IDisposable members

    /// <summary>
    /// After Dispose(true), suppressing finalization keeps the finalizer from calling
    /// Dispose(false) later.
    /// </summary>
    public override void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The flag is not read, so the Dispose and finalizer paths do the same work. _disposed is set
    /// after OnDispose returns, and OnDispose swallows interceptor failures, so it is set in that
    /// case too.
    /// </summary>
    private void Dispose(bool disposeManagedResources)
    {
      if (!this._disposed)
      {
        OnDispose();
        this._disposed = true;
      }
    }
    #endregion

    #region IComponent members
    /// <summary>
    /// The cast is outside the try. initData of another type therefore throws InvalidCastException
    /// unwrapped, and a null initData leaves the credentials null. Failures while building the
    /// interceptor are rethrown as they are if they derive from BaseException, or else wrapped with
    /// ErrorCode.ComponentInitializationError.
    /// </summary>
    public override void OnInit(object initData)
    {
      _credentials = (SecurityCredentials)initData;
      try
      {
        InitializeInterceptorInstance();
      }
      catch (BaseException)
      {
        throw;
      }
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e, ErrorCode.ComponentInitializationError, "ChangeManagementLocal");
      }
    }

    /// <summary>
    /// Does nothing unless strategy setup has completed and the strategy is the singleton one. In
    /// that case it reinitializes the shared ChangeManagementImpl. The interceptor and instances
    /// from other strategies are left as they are, and exceptions here propagate unwrapped.
    /// </summary>
    public override void OnReinit(object initData)
    {
      // Any additional instances (i.e. different from the singleton one created in OnInit if the CreationStrategy is Singleton) should be reinitialized on subsequent calls to this method.
      if (ChangeManagementLocal.IsCreationStrategyInitialized && ChangeManagementLocal.CreationStrategy is SingletonInstanceCreationStrategy)
      {
        // Secure access to CreationStrategy
        lock (ObjectLock)
        {
          // The singleton instance has already been initialized in OnInit
          var instance = (ChangeManagementImpl)CreationStrategy.GetInstance(ImplementationClassName);
          
          // Uses the credentials this object received in OnInit; the initData passed to OnReinit
          // is not used.
          instance.OnReinit(this._credentials);
        }
      }
    }

    /// <summary>
    /// Order of steps: the implementation instance is obtained, then wrapped in a
    /// ChangeManagementSecure. The interceptor is fetched and initialized with the credentials, and
    /// only then given the delegator. The interceptor is the only holder of the delegator built
    /// here.
    /// </summary>
    private void InitializeInterceptorInstance()
    {
      // Create a "plain vanilla" instance of the proper Impl class
      ChangeManagementImpl instance = GetImplementationInstance();

      // Initialize our Secure Delegator so that it can initialize our Interceptor
      IChangeManagementSecureDelegator delegator = new ChangeManagementSecure(instance);
      // The cast requires the helper to return a ChangeManagementInterceptor; any other type
      // throws InvalidCastException, which OnInit wraps as an initialization error.
      _interceptor = (ChangeManagementInterceptor)InterceptorHelper.GetInterceptorInstance();
      _interceptor.OnInit(this._credentials);
      _interceptor.SecureDelegator = delegator;
    }

    /// <summary>
    /// Use this to get access to the required instance of ChangeManagementImpl. If the singleton strategy is
    /// in use, this will also initialize it.
    /// </summary>
    /// <returns>The instance of ChangeManagementImpl that will be decorated with the Interceptor</returns>
    private ChangeManagementImpl GetImplementationInstance()
    {
      // Stays null unless this call is the one that creates the singleton. The check further down
      // uses this to decide whether GetInstance still has to be called.
      ChangeManagementImpl instance = null;
      
      // Secure CreationStrategy initialization
      if (!IsCreationStrategyInitialized)
      {
        // The second check inside the lock ensures that only one caller reads the configuration
        // and builds CreationStrategy, even if several pass the outer check together.
        lock (ObjectLock)
        {
          // Make sure it's initialized once within the lock
          if (!IsCreationStrategyInitialized)
          {
            // Get the implementation class and instance creation strategy from configuration
            ImplementationClassName = ConfigurationManager.DeploymentSpec.ImplementationClass;
            // Kept in a static: later calls skip this block, and their instances are stamped with
            // it further down.
            CreationStrategyType = ConfigurationManager.DeploymentSpec.InstanceCreationStrategy;

            // Get the component framework configuration section
            ConfigurationSection componentFrameworkSection = RampComponentConfiguration.GetComponentFrameworkConfigurationSection();

            // Pick the creation strategy class name stored in the configuration file
            string instanceCreationStrategyClassName =
              componentFrameworkSection.GetParameter(Enum.GetName(typeof(InstanceCreationStrategyType), CreationStrategyType) +
                                                     "InstanceCreationStrategy").
                GetAttribute("Class").Value;

            // Initialize an instance of the instance strategy class
            Type t = Type.GetType(instanceCreationStrategyClassName);
            // The class name comes from the parameter named after the enum value plus
            // InstanceCreationStrategy; for an enum value named Singleton, the lookup would be
            // SingletonInstanceCreationStrategy. If the name cannot be resolved, Type.GetType
            // returns null and Activator.CreateInstance throws, leaving
            // IsCreationStrategyInitialized false.
            CreationStrategy = (IInstanceCreationStrategy)Activator.CreateInstance(t);

            // Logs the strategy's ToString text, which identifies which strategy was picked for
            // this process.
            Log.Debug(  ServiceLoggingCategory
                      , "Using " + CreationStrategy + " to obtain instance of ChangeManagementImpl");

            // Only the caller that builds the strategy creates the singleton and runs its OnInit.
            // Later callers get the same object from GetInstance below without another OnInit. If
            // OnInit throws here, the flag stays false and the whole setup is repeated next time.
            if (CreationStrategy is SingletonInstanceCreationStrategy)
            {
              // If the creation strategy is singleton, the instance should be created/initialized here.
              // The next time we call CreationStrategy.GetInstance we will get the singleton instance.
              instance = (ChangeManagementImpl)CreationStrategy.GetInstance(ImplementationClassName);
              instance.OnInit(this._credentials);
            }
          }
          // Also reached by callers that found setup already done inside the lock, as a final
          // guard before the flag is marked true.
          if (CreationStrategy == null)
            throw new ChangeManagementException(ErrorCode.ComponentInitializationError, "ChangeManagement Strategy");

          // Set only after the strategy and, for singletons, the initialized instance are ready,
          // so an exception above leaves setup to be retried.
          IsCreationStrategyInitialized = true;
        }
      }

      // Create the instance. At this point CreationStrategy has already been initialized
      // so calls to CreationStrategy.GetInstance do not require a lock
      if (instance == null)
      {
        // Runs for every caller except the one that just created the singleton. Only instances
        // from the always-create strategy get OnInit here. A singleton was initialized during
        // setup, and instances from any other strategy are used without OnInit.
        instance = (ChangeManagementImpl)CreationStrategy.GetInstance(ImplementationClassName);
        // If the creation strategy is AlwaysCreate we will get a brand new instance first time we call CreationStrategy.GetInstance.
        // Each subsequent call will yield the created instance until the automatic recycling mechanism replaces it with a new one.
        if (CreationStrategy is AlwaysCreateInstanceCreationStrategy)
          instance.OnInit(this._credentials);
      }
      // The ChangeManagementImpl instance must know about the creation strategy
      instance.CreationStrategyType = CreationStrategyType;
      
      return instance;
    }

    /// <summary>
    /// Runs under the shared lock, so registration is serialized with dispose, release,
    /// reinitialization and strategy setup across all instances. A null interceptor, before OnInit
    /// or after OnDispose, surfaces as a wrapped ChangeManagementException.
    /// </summary>
    public override void OnRegister()
    {
      try
      {
        lock (ObjectLock)
        {
          // Intercept access
          _interceptor.OnRegister();
        }
      }
      catch (BaseException){throw;}
      catch (System.Exception e)
      {
        throw new ChangeManagementException(e);
      }
    }

    /// <summary>
    /// Interceptor failures never escape: the warning is logged once per run of failures and the
    /// exception is swallowed. The finally always clears the interceptor and observer, so later
    /// operations and OnRegister throw, while OnRelease does nothing.
    /// </summary>
    public override void OnDispose()
    {
      try
      {
        try
        {
          lock (ObjectLock)
          {
            // Intercept access
            if (_interceptor != null)
              _interceptor.OnDispose();
            
            // Reset on success, so the next failure after a good dispose is logged again.
            _logOnDisposeError = true;
          }
        }
        catch (System.Exception e)
        {
          // Example: instance A fails and logs, B then fails silently because the static flag is
          // false, C succeeds and sets the flag again, so D's failure is logged.
          if (_logOnDisposeError)
          {
            Log.Warn(ServiceLoggingCategory, "Problems disposing Local Wrapper. Details: " + e.Message);
            _logOnDisposeError = false;
          }
        }
      }
      finally
      {
        // prevent usage of Wrapper after OnDispose has been called
        _interceptor = null;
        // Cleared in finally, so this also happens when the interceptor's dispose failed.
        Observer = null;
      }
    }
    /// <summary>
    /// Works like OnDispose but keeps the interceptor and observer, so the object remains usable
    /// afterwards. Failures are swallowed, and only the first of a run is logged. A null
    /// interceptor makes the call do nothing beyond resetting _logOnReleaseError.
    /// </summary>
    public override void OnRelease()
    {
      try
      {
        lock (ObjectLock)
        {
          // Intercept access
          if (_interceptor != null)
            _interceptor.OnRelease();

          _logOnReleaseError = true;
        }
      }
      catch (System.Exception e)
      {
        if (_logOnReleaseError)
        {
          Log.Warn(ServiceLoggingCategory, "Problems releasing Local Wrapper. Details: " + e.Message);
          _logOnReleaseError = false;
        }
      }
    }


    #endregion
  }
}
