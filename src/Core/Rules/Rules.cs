/*
 * Finds, saves, deletes and runs rules policies, each through types named in the "Rules"
 * configuration section. For a given context name, the PolicyDAO attribute names the DAO class and
 * the ContextAuthority attribute names the class that executes policies. Both are created by
 * reflection on every call, so nothing is cached between calls. Rules keeps only the credentials
 * and hands them to each authority it creates.
 */
using System;
using System.Linq;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.Configuration;
using TrackIt.Core.Credential;
using TrackIt.Core.DAO;
using TrackIt.Core.DataAccess;
using TrackIt.Utility.Common;

namespace TrackIt.Core.Rules
{
    public static class RulesFactory
    {
        public static Rules GetInstance(SecurityCredentials credentials)
        {
            return new Rules(credentials);
        }
    }

    /// <summary>
    /// The rules engine: keeps each context's policies through the policy DAO its settings name,
    /// finds the policy a work order matches, and has the context's authority execute a policy.
    /// </summary>
    public class Rules : IDisposable
    {
        private readonly SecurityCredentials _credentials;

        public Rules(SecurityCredentials credentials)
        {
            ValueUtility.AssertNotNullObject("credentials", credentials);

            _credentials = credentials;
        }

        /// <summary>
        /// The first enabled policy of the context, in id order, that matches the query.
        /// </summary>
        public bool TryGetPolicy(DBSession session, string contextName, PolicyQuery query, out RulesPolicy policy)
        {
            ValueUtility.AssertNotNullObject("query", query);

            // Policies arrive in id order, so if policies 3 and 8 both match, policy 3 is
            // returned. If none matches, policy is left null and the method returns false.
            policy = GetPolicyDAO(contextName).FindAllEnabledPolicies(session).FirstOrDefault(p => p.Matches(query));
            return policy != null;
        }

        public ExecutionResult ExecutePolicy(RulesPolicy policy, RuleArgs ruleArgs)
        {
            ValueUtility.AssertNotNullObject("policy", policy);

            // The authority type needs a public constructor that takes only SecurityCredentials,
            // since that is the one argument passed. ContextAuthority's own constructor also needs
            // a context name, which the subclass has to supply itself.
            Type authorityType = Type.GetType(GetContextSetting(policy.ContextName, "ContextAuthority"), true);
            var authority = (ContextAuthority)Activator.CreateInstance(authorityType, _credentials);
            return authority.ExecutePolicy(policy, ruleArgs);
        }

        public void PersistPolicy(DBSession session, RulesPolicy policy)
        {
            ValueUtility.AssertNotNullObject("policy", policy);

            // The DAO is chosen by the policy's own ContextName, so a policy is saved in the
            // context it names.
            GetPolicyDAO(policy.ContextName).Save(session, policy);
        }

        public void DeletePolicy(DBSession session, RulesPolicy policy)
        {
            ValueUtility.AssertNotNullObject("policy", policy);

            GetPolicyDAO(policy.ContextName).Delete(session, policy);
        }

        public void Dispose()
        {
        }

        private static IPolicyDAO GetPolicyDAO(string contextName)
        {
            // With throwOnError true, an unknown type name throws instead of returning null. The
            // DAO class needs a public parameterless constructor.
            return (IPolicyDAO)Activator.CreateInstance(Type.GetType(GetContextSetting(contextName, "PolicyDAO"), true));
        }

        private static string GetContextSetting(string contextName, string attributeName)
        {
            // An empty or null context name throws before any configuration is read.
            ValueUtility.AssertNotEmptyOrNullString("contextName", contextName);

            return ConfigurationManager.GetSection("Rules").GetParameter(contextName).GetAttribute(attributeName).Value;
        }
    }

    /// <summary>
    /// What executes the policies of one rules context.
    /// </summary>
    public abstract class ContextAuthority
    {
        protected ContextAuthority(string contextName, SecurityCredentials credentials)
        {
            ContextName = contextName;
            Credentials = credentials;
        }

        public string ContextName { get; }

        public SecurityCredentials Credentials { get; }

        public abstract ExecutionResult ExecutePolicy(RulesPolicy policy, RuleArgs ruleArgs);
    }
}
