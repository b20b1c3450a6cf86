using System.Collections.Generic;
using TrackIt.Core.BOM.Rules;
using TrackIt.Core.DataAccess;

namespace TrackIt.Core.DAO
{
    /// <summary>
    /// How the rules engine reads and keeps the policies of one context.
    /// </summary>
    public interface IPolicyDAO
    {
        /// <summary>
        /// The enabled policies, in id order.
        /// </summary>
        IEnumerable<RulesPolicy> FindAllEnabledPolicies(DBSession session);

        void Save(DBSession session, RulesPolicy policy);

        void Delete(DBSession session, RulesPolicy policy);
    }
}
