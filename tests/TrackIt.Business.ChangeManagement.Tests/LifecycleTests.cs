/*
 * Checks the component's lifecycle and its observer hooks. An observer assigned to
 * ChangeManagementLocal records the Pre and Post calls around HasPendingRequestForChange.
 * GetInstanceInformation reports the implementation class and assembly version. After OnRegister,
 * OnReinit and OnRelease the component still answers, and after Dispose its calls throw
 * ChangeManagementException. A second test shows that OnInit rejects anything that is not a
 * credentials object.
 */
using System.Collections.Generic;
using TrackIt.Business.ChangeManagement.ChangeManagementImpl;
using TrackIt.Core.DataAccess;
using TrackIt.Framework.Component;
using Xunit;

namespace TrackIt.Business.ChangeManagement.Tests
{
    public class LifecycleTests
    {
        /// <summary>
        /// Records each hook call as "Pre id" or "Post id" in call order. It overrides only the two
        /// pending-request hooks, so other calls leave Calls unchanged.
        /// </summary>
        private sealed class RecordingObserver : AbstractChangeManagementObserver
        {
            public List<string> Calls { get; } = new List<string>();

            public override void PreHasPendingRequestForChange(DBSession dbSession, int workOrderId)
            {
                Calls.Add("Pre " + workOrderId);
            }

            public override void PostHasPendingRequestForChange(DBSession dbSession, int workOrderId)
            {
                Calls.Add("Post " + workOrderId);
            }
        }

        [Fact]
        public void StartedComponentRunsCallsThroughItsHooksUntilDisposed()
        {
            using (var database = new TestDatabase())
            {
                var observer = new RecordingObserver();
                ChangeManagementLocal changeManagement = database.ChangeManagement;
                changeManagement.Observer = observer;

                // No policy has been applied, so work order 100 has no request and the answer is
                // false; the hooks still fire, Pre before Post.
                Assert.False(changeManagement.HasPendingRequestForChange(database.Session, 100));
                Assert.Equal(new[] { "Pre 100", "Post 100" }, observer.Calls);

                InstanceInformation information = changeManagement.GetInstanceInformation();
                // ImplementationClass is an assembly-qualified type name, so only the part up to
                // the first comma is compared.
                Assert.StartsWith("TrackIt.Business.ChangeManagement.ChangeManagementImpl.ChangeManagementImpl,", information.ImplementationClass);
                Assert.Equal(typeof(ChangeManagementLocal).Assembly.GetName().Version.ToString(), information.AssemblyVersion);

                // A second instance is started and disposed while the first is live; the first is
                // still used for calls further down.
                using (var second = new ChangeManagementLocal())
                {
                    second.OnInit(database.Credentials);
                }
                // The singleton strategy resolves the same class name to a component that reports
                // the Singleton creation strategy.
                var singleton = (IComponentImpl)new SingletonInstanceCreationStrategy().GetInstance(information.ImplementationClass);
                Assert.Equal(InstanceCreationStrategyType.Singleton, singleton.CreationStrategyType);

                changeManagement.OnRegister();
                changeManagement.OnReinit(database.Credentials);
                changeManagement.OnRelease();
                // Work order 100 still has no applied policy, so false is expected; what matters
                // is that the call works after release.
                Assert.False(changeManagement.IsChangeControlled(database.Session, 100));

                changeManagement.Dispose();
                Assert.Throws<ChangeManagementException>(() => changeManagement.IsChangeControlled(database.Session, 100));
            }
        }

        [Fact]
        public void StartWithoutCredentialsFails()
        {
            using (var changeManagement = new ChangeManagementLocal())
            {
                // OnInit takes an object and casts it to credentials, so a string fails with
                // InvalidCastException.
                Assert.Throws<System.InvalidCastException>(() => changeManagement.OnInit("not credentials"));
            }
        }
    }
}
