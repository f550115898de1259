/*
 * Gives the property pages and the deploy code one string-keyed view of a project's settings,
 * passing every read and write to the ConfigurationPropertiesHandler it wraps. Flavor settings go
 * to the project file's flavor fragment and any other name goes to MSBuild. ServicesPath parses
 * the stored text into a Uri on each read.
 */
using System;
using System.Runtime.InteropServices;
using Melreza.WebStore.Extensibility.Common;
using Melreza.WebStore.Extensibility.Project.PropertyPages;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// The configuration of a Melreza project that the project hands to its property pages.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class MelrezaProjectConfiguration : IPropertyPageProjectConfiguration
    {
        private readonly ConfigurationPropertiesHandler _configurationPropertiesHandler;

        public MelrezaProjectConfiguration(ConfigurationPropertiesHandler configurationPropertiesHandler)
        {
            _configurationPropertiesHandler = configurationPropertiesHandler;
        }

        public string this[string propertyName]
        {
            // An unset flavor setting reads as an empty string, not null.
            get { return _configurationPropertiesHandler.PropertyValue(propertyName, ConfigurationPropertiesHandler.PropertyStore.RawExpression); }
            // Writing a flavor setting's current value again does not mark the flavor fragment
            // dirty.
            set { _configurationPropertiesHandler.SetPropertyValue(propertyName, value); }
        }

        /// <summary>
        /// Where the WebStore services answer.
        /// </summary>
        public Uri ServicesPath
        {
            // A new Uri is built on each read. Empty or relative text such as "services" throws
            // UriFormatException, which in Deploy happens only after the package has been built.
            get { return new Uri(this["ServicesPath"]); }
        }
    }
}
