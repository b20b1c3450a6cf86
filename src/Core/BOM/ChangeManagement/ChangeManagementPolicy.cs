/*
 * Defines change-management policies as RulesPolicy subclasses. Each holds optional criteria
 * compared against a PolicyQuery, an ordered reviewer list and approval settings that
 * RequestForChange.BuildRequestForChange copies. It also defines the collection types, and the
 * rule arguments that carry either a work order or a request into a policy's execution.
 */
using System.Collections.Generic;
using TrackIt.Core.BOM.Administration;
using TrackIt.Core.BOM.HelpDesk;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.DataAccess;

namespace TrackIt.Core.BOM.ChangeManagement
{
    /// <summary>
    /// Which work orders need approval (the criteria), who approves them, in what order, and how
    /// many approvals and how much time that takes.
    /// </summary>
    public class ChangeManagementPolicy : RulesPolicy
    {
        /// <summary>
        /// The base receives "ChangeManagement" as its identifying string.
        /// </summary>
        public ChangeManagementPolicy()
            : base("ChangeManagement")
        {
        }

        /// <summary>
        /// A bare constructor leaves RequiredNumberOfApprovals at 0, which RequestForChange.Settle
        /// would meet at once (0 &gt;= 0) and approve on the first settle. Build sets it to 1 and
        /// enables the policy.
        /// </summary>
        public static ChangeManagementPolicy Build()
        {
            return new ChangeManagementPolicy { Enabled = true, RequiredNumberOfApprovals = 1 };
        }

        public bool Enabled { get; set; }

        public string Instructions { get; set; }

        public int TimeToApprovalDays { get; set; }

        public int TimeToApprovalHours { get; set; }

        public bool ShouldObeyOperatingHours { get; set; }

        public int RequiredNumberOfApprovals { get; set; }

        /// <summary>
        /// Order sorts these when a request's decisions are created.
        /// </summary>
        public List<ChangeReviewer> Reviewers { get; } = new List<ChangeReviewer>();

        public User User { get; set; }

        public string Department { get; set; }

        public string Location { get; set; }

        public string Type { get; set; }

        public string SubType { get; set; }

        public string Category { get; set; }

        public string Priority { get; set; }

        /// <summary>
        /// A null User matches any requestor, otherwise the ids must be equal. Every other
        /// criterion must also pass CriterionMatches for the policy to match.
        /// </summary>
        public override bool Matches(PolicyQuery query)
        {
            return (User == null || User.Id == query.RequestorId)
                && CriterionMatches(Department, query.Department)
                && CriterionMatches(Location, query.Location)
                && CriterionMatches(Type, query.Type)
                && CriterionMatches(SubType, query.SubType)
                && CriterionMatches(Category, query.Category)
                && CriterionMatches(Priority, query.Priority);
        }
    }

    public class ChangeReviewer
    {
        public ChangeReviewer(User user, int order)
        {
            User = user;
            Order = order;
        }

        public User User { get; }

        public string FullName
        {
            get
            {
                return User.FullName;
            }
        }

        public int Order { get; }
    }

    public class ChangeManagementPolicyCollection : List<ChangeManagementPolicy>
    {
    }

    /// <summary>
    /// Work orders, assignments or assignment templates, each with the policy it matched.
    /// </summary>
    public class ChangeManagementPoliciesByWorkOrder : Dictionary<object, ChangeManagementPolicy>
    {
    }

    /// <summary>
    /// Each constructor sets only one of WorkOrder and RequestForChange, leaving the other null.
    /// RequestForChangeMonitor uses the RequestForChange form.
    /// </summary>
    public class ChangeManagementRuleArgs : RuleArgs
    {
        public ChangeManagementRuleArgs(DBSession dbSession, ExecutionReason executionReason, WorkOrder workOrder)
            : base(dbSession, executionReason)
        {
            WorkOrder = workOrder;
        }

        public ChangeManagementRuleArgs(DBSession dbSession, ExecutionReason executionReason, RequestForChange requestForChange)
            : base(dbSession, executionReason)
        {
            RequestForChange = requestForChange;
        }

        public WorkOrder WorkOrder { get; }

        public RequestForChange RequestForChange { get; }
    }
}
