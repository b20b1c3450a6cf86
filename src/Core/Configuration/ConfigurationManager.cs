/*
 * Reads settings from an XML file whose root holds section elements named by a name attribute,
 * each holding parameter elements whose other attributes carry the values. The file is loaded from
 * the program's base directory on first use and cached for the life of the process, so later edits
 * to the file are not seen. Lookups go GetSection, then GetParameter, then GetAttribute, and each
 * step throws InvalidOperationException naming the first missing level. The DeploymentSpec
 * property builds a new spec from its section on every get.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TrackIt.Framework.Component;
using TrackIt.Utility.Common;

namespace TrackIt.Core.Configuration
{
    /// <summary>
    /// Reads the program's settings, TrackIt.config beside the program: named sections of named
    /// parameters whose attributes hold the values.
    /// </summary>
    public static class ConfigurationManager
    {
        public const string FileName = "TrackIt.config";

        /// <summary>
        /// With Lazy's default thread-safe mode the load runs once even if several threads ask at
        /// once. If the load throws, for example because the file is missing, Lazy caches the
        /// exception and every later access rethrows it.
        /// </summary>
        private static readonly Lazy<XDocument> Document =
            new Lazy<XDocument>(() => XDocument.Load(Path.Combine(AppContext.BaseDirectory, FileName)));

        public static DeploymentSpec DeploymentSpec
        {
            get
            {
                ConfigurationSection section = GetSection("DeploymentSpec");
                // Enum.Parse here is case-sensitive: the Value attribute must spell an
                // InstanceCreationStrategyType member exactly, or ArgumentException is thrown.
                return new DeploymentSpec(
                    section.GetParameter("ImplementationClass").GetAttribute("Value").Value,
                    Enum.Parse<InstanceCreationStrategyType>(section.GetParameter("InstanceCreationStrategy").GetAttribute("Value").Value));
            }
        }

        public static ConfigurationSection GetSection(string name)
        {
            // A null or empty name is rejected before the document is touched.
            ValueUtility.AssertNotEmptyOrNullString("name", name);

            // The comparison is exact and case-sensitive, and the first matching section wins if
            // names repeat. A section with no name attribute casts to null and so never matches.
            XElement element = Document.Value.Root.Elements("section").FirstOrDefault(e => (string)e.Attribute("name") == name);
            if (element == null)
            {
                throw new InvalidOperationException("Section '" + name + "' is missing from " + FileName + ".");
            }
            return new ConfigurationSection(element);
        }
    }

    public class DeploymentSpec
    {
        public DeploymentSpec(string implementationClass, InstanceCreationStrategyType instanceCreationStrategy)
        {
            ImplementationClass = implementationClass;
            InstanceCreationStrategy = instanceCreationStrategy;
        }

        public string ImplementationClass { get; }

        public InstanceCreationStrategyType InstanceCreationStrategy { get; }
    }

    public class ConfigurationSection
    {
        private readonly XElement _element;

        internal ConfigurationSection(XElement element)
        {
            _element = element;
        }

        public ConfigurationParameter GetParameter(string name)
        {
            // Uses the same first-match, case-sensitive rule as sections, but only among this
            // section's direct parameter children.
            XElement parameter = _element.Elements("parameter").FirstOrDefault(e => (string)e.Attribute("name") == name);
            if (parameter == null)
            {
                throw new InvalidOperationException("Parameter '" + name + "' is missing from section '" + (string)_element.Attribute("name") + "'.");
            }
            return new ConfigurationParameter(parameter);
        }
    }

    public class ConfigurationParameter
    {
        private readonly XElement _element;

        internal ConfigurationParameter(XElement element)
        {
            _element = element;
        }

        public XAttribute GetAttribute(string name)
        {
            // XML attribute names are case-sensitive, so "value" does not find "Value".
            XAttribute attribute = _element.Attribute(name);
            if (attribute == null)
            {
                throw new InvalidOperationException("Attribute '" + name + "' is missing from parameter '" + (string)_element.Attribute("name") + "'.");
            }
            return attribute;
        }
    }
}
