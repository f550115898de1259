using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Melreza.WebStore.Extensibility.Common
{
    /// <summary>
    /// Reads and writes a Melreza project's properties: the flavor's own settings, kept in the project file's
    /// flavor fragment, and any other name as a property of the MSBuild project.
    /// </summary>
    public class ConfigurationPropertiesHandler
    {
        /// <summary>
        /// How a property value is read.
        /// </summary>
        public enum PropertyStore
        {
            /// <summary>
            /// The value as its store holds it: the fragment's text for the flavor's settings,
            /// MSBuild's value for the project's properties.
            /// </summary>
            RawExpression
        }

        /// <summary>
        /// Only these names live in the flavor fragment, and their order here fixes the order of
        /// elements in the saved fragment. Any other name is read from and written to the MSBuild
        /// project.
        /// </summary>
        private static readonly string[] FlavorPropertyNames = { "ServicesPath", "SellerId", "DeployTimeout", "IsPlatformExtension", "ExtendedMetadata" };

        private readonly Lazy<Microsoft.Build.Evaluation.Project> _project;
        private readonly Dictionary<string, string> _flavorProperties = new Dictionary<string, string>();

        /// <summary>
        /// The MSBuild project is resolved only when a non-flavor property is first read or set,
        /// not when the handler is built.
        /// </summary>
        public ConfigurationPropertiesHandler(Lazy<Microsoft.Build.Evaluation.Project> project)
        {
            _project = project;
        }

        /// <summary>
        /// True when a flavor setting changed since the fragment was loaded or last saved.
        /// </summary>
        public bool IsFlavorPropertiesDirty { get; private set; }

        public void LoadFlavorProperties(string xmlFragment)
        {
            // Clearing first stops settings that the new fragment lacks from surviving an earlier
            // load.
            _flavorProperties.Clear();
            if (!string.IsNullOrEmpty(xmlFragment))
            {
                // The fragment is a run of sibling elements with no single root, so it is wrapped
                // before parsing. Unknown element names are dropped, and a repeated name keeps its
                // last value. A malformed fragment throws after the old values are already
                // cleared.
                foreach (XElement element in XElement.Parse("<root>" + xmlFragment + "</root>").Elements().Where(e => FlavorPropertyNames.Contains(e.Name.LocalName)))
                    _flavorProperties[element.Name.LocalName] = element.Value;
            }
            IsFlavorPropertiesDirty = false;
        }

        public void SaveFlavorProperties(out string xmlFragment, bool clearDirty)
        {
            // Each element is written in FlavorPropertyNames order, whatever order the values were
            // set in. Names never loaded or set are left out, so nothing set gives an empty
            // fragment. For example, SellerId "a" then ServicesPath "b" gives
            // "<ServicesPath>b</ServicesPath><SellerId>a</SellerId>".
            xmlFragment = string.Concat(FlavorPropertyNames.Where(_flavorProperties.ContainsKey).Select(name => new XElement(name, _flavorProperties[name]).ToString()));
            if (clearDirty)
                IsFlavorPropertiesDirty = false;
        }

        public string PropertyValue(string propertyName, PropertyStore propertyStore)
        {
            // The flavor settings are never sent to MSBuild, and propertyStore does not change
            // what is read.
            if (!FlavorPropertyNames.Contains(propertyName))
                return _project.Value.GetPropertyValue(propertyName);
            string value;
            // An unset flavor setting reads the same as one set to the empty string.
            return _flavorProperties.TryGetValue(propertyName, out value) ? value : string.Empty;
        }

        public void SetPropertyValue(string propertyName, string propertyValue)
        {
            // Writes to MSBuild properties never touch IsFlavorPropertiesDirty.
            if (!FlavorPropertyNames.Contains(propertyName))
                _project.Value.SetProperty(propertyName, propertyValue);
            else if (PropertyValue(propertyName, PropertyStore.RawExpression) != propertyValue)
            {
                // This line is reached only when the value differs from the current one, with
                // unset counting as empty. So writing an unchanged value, or an empty value to an
                // unset name, neither stores the name nor marks the fragment dirty.
                _flavorProperties[propertyName] = propertyValue;
                IsFlavorPropertiesDirty = true;
            }
        }
    }
}
