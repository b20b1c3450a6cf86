/*
 * Creates component instances by class name, either one shared instance per name or a new one on
 * every call. It also holds the component framework's descriptive types. Both strategies create
 * through AlwaysCreateInstanceCreationStrategy.CreateInstance, which resolves the name with
 * Type.GetType and calls the public parameterless constructor. The singleton cache is static, so
 * every SingletonInstanceCreationStrategy object shares it for the life of the process.
 */
using System;
using System.Collections.Concurrent;
using TrackIt.Core.Configuration;
using TrackIt.Utility.Common;

namespace TrackIt.Framework.Component
{
    public enum InstanceCreationStrategyType
    {
        /// <summary>
        /// Unknown has the value zero, so it is what an unset field of this enum type holds.
        /// </summary>
        Unknown,
        Singleton,
        AlwaysCreate,
        Temporary
    }

    public enum ComponentInstanceType
    {
        Local
    }

    public interface IComponentImpl
    {
        InstanceCreationStrategyType CreationStrategyType { get; }
    }

    public interface IInstanceCreationStrategy
    {
        object GetInstance(string className);
    }

    /// <summary>
    /// Gives one instance per class name for the life of the process.
    /// </summary>
    public class SingletonInstanceCreationStrategy : IInstanceCreationStrategy
    {
        /// <summary>
        /// The cache is keyed by the exact class-name string. Two spellings of one type, such as
        /// with and without the assembly name, therefore give two separate instances.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> Instances = new ConcurrentDictionary<string, object>();

        public object GetInstance(string className)
        {
            ValueUtility.AssertNotEmptyOrNullString("className", className);

            // If two threads ask for a new name at once, CreateInstance may run twice, but
            // GetOrAdd stores one result and both callers get it. A failed creation stores
            // nothing, so the next call tries again.
            return Instances.GetOrAdd(className, AlwaysCreateInstanceCreationStrategy.CreateInstance);
        }
    }

    /// <summary>
    /// Gives a new instance at every call.
    /// </summary>
    public class AlwaysCreateInstanceCreationStrategy : IInstanceCreationStrategy
    {
        public object GetInstance(string className)
        {
            ValueUtility.AssertNotEmptyOrNullString("className", className);

            return CreateInstance(className);
        }

        internal static object CreateInstance(string className)
        {
            // Type.GetType throws when the name cannot be resolved. Types outside the calling
            // assembly and the core library need assembly-qualified names.
            return Activator.CreateInstance(Type.GetType(className, true));
        }
    }

    public static class RampComponentConfiguration
    {
        public static ConfigurationSection GetComponentFrameworkConfigurationSection()
        {
            // The "ComponentFramework" section is read anew on each call.
            return ConfigurationManager.GetSection("ComponentFramework");
        }
    }

    public class InstanceInformation
    {
        /// <summary>
        /// All values are stored as given, as strings, with no checks.
        /// </summary>
        public InstanceInformation(string applicationName, string componentName, string componentKind, string serviceUrl,
                                   string hostName, string port, string processName, string implementationClass,
                                   string instanceType, string assemblyVersion)
        {
            ApplicationName = applicationName;
            ComponentName = componentName;
            ComponentKind = componentKind;
            ServiceUrl = serviceUrl;
            HostName = hostName;
            Port = port;
            ProcessName = processName;
            ImplementationClass = implementationClass;
            InstanceType = instanceType;
            AssemblyVersion = assemblyVersion;
        }

        public string ApplicationName { get; }

        public string ComponentName { get; }

        public string ComponentKind { get; }

        public string ServiceUrl { get; }

        public string HostName { get; }

        public string Port { get; }

        public string ProcessName { get; }

        public string ImplementationClass { get; }

        public string InstanceType { get; }

        public string AssemblyVersion { get; }
    }
}
