/*
 * Base types for the rules engine. An abstract RulesPolicy belongs to a named context and decides
 * through Matches whether a PolicyQuery, a fixed snapshot of work order values, fits it;
 * subclasses can test each string criterion with CriterionMatches. RuleArgs carries the database
 * session and the reason for a run. ExecutionResult reports, for each policy, whether its
 * conditions were met and its actions ran.
 */
using System;
using TrackIt.Core.DataAccess;

namespace TrackIt.Core.BOM.Rules
{
    /// <summary>
    /// A policy of one rules context: the rules engine finds it by the work order values it matches.
    /// </summary>
    public abstract class RulesPolicy
    {
        protected RulesPolicy(string contextName)
        {
            ContextName = contextName;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Set only by the constructor, so a policy's context never changes.
        /// </summary>
        public string ContextName { get; }

        public abstract bool Matches(PolicyQuery query);

        /// <summary>
        /// An unset criterion matches any value; a set one must equal it, ignoring case.
        /// </summary>
        protected static bool CriterionMatches(string criterion, string value)
        {
            // For example, criterion "Network" matches "network" and "NETWORK". A null criterion
            // matches anything, even a null value. A set criterion never matches a null value,
            // because string.Equals returns false when only one side is null.
            return criterion == null || string.Equals(criterion, value, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The values of a work order that policies are matched against.
    /// </summary>
    public class PolicyQuery
    {
        /// <summary>
        /// All values are captured here and exposed read-only, so later edits to the work order do
        /// not change a query already built.
        /// </summary>
        public PolicyQuery(int? requestorId, string department, string location, string type, string subType, string category, string priority)
        {
            RequestorId = requestorId;
            Department = department;
            Location = location;
            Type = type;
            SubType = subType;
            Category = category;
            Priority = priority;
        }

        public int? RequestorId { get; }

        public string Department { get; }

        public string Location { get; }

        public string Type { get; }

        public string SubType { get; }

        public string Category { get; }

        public string Priority { get; }
    }

    public enum ExecutionReason
    {
        ContextSpecific,
        InitialPolicyApplication,
        Monitoring
    }

    public class RuleArgs
    {
        public RuleArgs(DBSession dbSession, ExecutionReason executionReason)
        {
            DBSession = dbSession;
            ExecutionReason = executionReason;
        }

        public DBSession DBSession { get; }

        public ExecutionReason ExecutionReason { get; }
    }

    public enum ExecutionResultType
    {
        /// <summary>
        /// The only member of this enum.
        /// </summary>
        Success
    }

    public class ExecutionResult
    {
        public ExecutionResult(string policyName, int policyId, ExecutionResultType resultType, bool conditionsMet, bool actionsExecuted)
        {
            PolicyName = policyName;
            PolicyId = policyId;
            ResultType = resultType;
            ConditionsMet = conditionsMet;
            ActionsExecuted = actionsExecuted;
        }

        public string PolicyName { get; }

        public int PolicyId { get; }

        public ExecutionResultType ResultType { get; }

        public bool ConditionsMet { get; }

        public bool ActionsExecuted { get; }
    }
}
