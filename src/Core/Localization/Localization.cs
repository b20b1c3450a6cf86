/*
 * Loads labels once from an embedded XML resource and looks them up by integer id. The default
 * Localizer is built when Localization is first used and is shared by every caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace TrackIt.Core.Localization
{
    public static class Localization
    {
        private static readonly Localizer DefaultLocalizer = new Localizer("TrackIt.Core.Localization.Labels.xml");

        public static Localizer GetDefaultLocalizer()
        {
            return DefaultLocalizer;
        }
    }

    /// <summary>
    /// Labels keyed by metadata id, from an embedded file of label elements.
    /// </summary>
    public class Localizer
    {
        private readonly Dictionary<int, string> _labels;

        internal Localizer(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // Each label element's id attribute becomes the key and its text the value; a
                // duplicate id makes ToDictionary throw.
                _labels = XDocument.Load(stream).Root.Elements("label").ToDictionary(e => (int)e.Attribute("id"), e => e.Value);
            }
        }

        public string GetLabelLocalized(int metadataId)
        {
            // An id with no label throws KeyNotFoundException.
            return _labels[metadataId];
        }
    }
}
