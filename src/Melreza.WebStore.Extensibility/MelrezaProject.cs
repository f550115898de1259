/*
 * Wraps an inner Visual Studio project as a flavored project that adds Melreza configuration,
 * debugging and a property page. SetInnerProject captures the inner configuration provider, which
 * CreateProjectFlavorCfg wraps in MelrezaProjectFlavorCfg for each configuration. Flavor
 * properties live in a ConfigurationPropertiesHandler whose MSBuild project is found lazily by
 * name. They are loaded and saved as an XML fragment of the project file and reach property pages
 * through QueryService. GetProperty puts the Melreza page first and drops the build events page.
 */
using Melreza.WebStore.Extensibility.Common;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Flavor;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Project;
using Microsoft.Build.Evaluation;
using System.Linq;
using System.Collections.Generic;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// the <see cref="MelrezaProject"/> class is a FlavoredProjectBase and keeps the project
    /// extender alive. 
    /// </summary>
    [ProvideObject(typeof(MelrezaPropertyPage), RegisterUsing = RegistrationMethod.CodeBase)]
    [Guid("EE376682-A7F3-468E-9A7D-C483988D8BC1")]
    public class MelrezaProject : FlavoredProjectBase, IVsProjectFlavorCfgProvider, IServiceProvider, IPersistXMLFragment
    {
        private MelrezaPackage _package;
        /// <summary>
        /// Set in SetInnerProject, used by CreateProjectFlavorCfg and released in Close.
        /// </summary>
        private IVsProjectFlavorCfgProvider _innerFlavorCfgProvider;
        ConfigurationPropertiesHandler _configurationPropertiesHandler;
        public ConfigurationPropertiesHandler ConfigurationPropertiesHandler
        {
            get { return _configurationPropertiesHandler; }
        }

        private MelrezaProjectConfiguration _configuration;


        public MelrezaProjectConfiguration Configuration
        {
            get { return _configuration; }
        }

        #region ctors
        /// <summary>
        /// Project constructor
        /// </summary>
        public MelrezaProject(MelrezaPackage package)
            : base()
        {
            this._package = package;            
            // Lazy defers GetCurrentProject, which reads the inner hierarchy, until the handler
            // first needs the MSBuild project.
            _configurationPropertiesHandler = new ConfigurationPropertiesHandler(new Lazy<Microsoft.Build.Evaluation.Project>(() => GetCurrentProject()));
            _configuration = new MelrezaProjectConfiguration(_configurationPropertiesHandler);

        }

        #endregion
        #region IVsProjectFlavorCfgProvider Members

        public int CreateProjectFlavorCfg(IVsCfg baseProjectConfig,out IVsProjectFlavorCfg flavorConfig)
        {
            IVsProjectFlavorCfg innerConfiguration = null;

            // The inner configuration is created first so the flavored one can delegate the
            // configuration requests it does not handle itself.
            _innerFlavorCfgProvider.CreateProjectFlavorCfg(baseProjectConfig, out innerConfiguration);

            // Create our own Flavored Configuration
            flavorConfig = new MelrezaProjectFlavorCfg(this, baseProjectConfig, innerConfiguration);

            return VSConstants.S_OK;
        }

        #endregion

        protected override void SetInnerProject(IntPtr innerIUnknown)
        {
            object inner = Marshal.GetObjectForIUnknown(innerIUnknown);
            
            this._innerFlavorCfgProvider = inner as IVsProjectFlavorCfgProvider;

            // Falls back to the package as service provider before the base class takes over the
            // inner project.
            if (this.serviceProvider == null)
                this.serviceProvider = _package;

            base.SetInnerProject(innerIUnknown);
        }

        protected override int GetProperty(uint itemId, int propId, out object property)
        {
            // Ensure our own property always comes first in pages list
            if ((__VSHPROPID2)propId == __VSHPROPID2.VSHPROPID_PropertyPagesCLSIDList)
            {
                ErrorHandler.ThrowOnFailure(base.GetProperty(itemId, propId, out property));
                    // For pages A and B, "A;BuildEvents;B" becomes "Melreza;A;B": the build events
                    // page is removed and the Melreza page is inserted at index 0.
                    property = this.ModifyCLSIDList((string)property, (guids) =>
                {
                    if (guids.Contains(GuidList.guid_BuildEventsPropertyPage))
                    {
                        guids.Remove(GuidList.guid_BuildEventsPropertyPage);
                    }

                    guids.Insert(0, typeof(MelrezaPropertyPage).GUID);
                });

                return VSConstants.S_OK;
            }

            return base.GetProperty(itemId, propId, out property);
        }

        /// <summary>
        /// Returns this project as its own service provider site.
        /// </summary>
        /// <returns>This project.</returns>
        protected override IServiceProvider GetSite()
        {
            // Returning this routes service requests through QueryService below, which adds the
            // configuration service before falling back to the base site.
            return this;
        }

        protected override void Close()
        {
            // The inner provider is released only after base.Close has finished with the inner
            // project.
            base.Close();

            if (this._innerFlavorCfgProvider != null)
            {
                if (Marshal.IsComObject(this._innerFlavorCfgProvider))
                {
                    // Drops this wrapper's COM reference so the inner object is not held after
                    // close.
                    Marshal.ReleaseComObject(this._innerFlavorCfgProvider);
                }

                this._innerFlavorCfgProvider = null;
            }
        }

        #region IPersistXMLFragment Members

        /// <summary>
        /// MelrezaProjectFactory does not use this method; it is defined only to keep the compiler happy.
        /// </summary>
        public int InitNew(ref Guid guidFlavor, uint storage)
        {
            return VSConstants.S_OK;
        }

        public int IsFragmentDirty(uint storage, out int pfDirty)
        {
            pfDirty = 0;
            // Only project-file storage can be dirty; any other storage type reports clean.
            if (storage == (uint)_PersistStorageType.PST_PROJECT_FILE)
            {
                if (_configurationPropertiesHandler.IsFlavorPropertiesDirty)
                    pfDirty |= 1;
            }
            return VSConstants.S_OK;
        }

        public int Load(ref Guid guidFlavor, uint storage, string pszXMLFragment)
        {
            // Fragments of other flavors and of other storage types are ignored but still report
            // success.
            if (!this.IsMyFlavorGuid(ref guidFlavor))
                return VSConstants.S_OK;
            if (storage != (uint)_PersistStorageType.PST_PROJECT_FILE)
                return VSConstants.S_OK;

            _configurationPropertiesHandler.LoadFlavorProperties(pszXMLFragment);

            return VSConstants.S_OK;
        }


        public int Save(ref Guid guidFlavor, uint storage, out string pbstrXMLFragment, int fClearDirty)
        {
            // Stays null when the request is not for this flavor or storage, so nothing is
            // written.
            pbstrXMLFragment = null;

            if (!this.IsMyFlavorGuid(ref guidFlavor))
                return VSConstants.S_OK;
            if (storage != (uint)_PersistStorageType.PST_PROJECT_FILE)
                return VSConstants.S_OK;

            // The low bit of fClearDirty decides whether the handler clears its dirty state after
            // writing.
            _configurationPropertiesHandler.SaveFlavorProperties(out pbstrXMLFragment, (fClearDirty & 1) == 1);
     
            return VSConstants.S_OK;
        }


        #endregion
        #region IOLEServiceProvider Members

        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            if (guidService == typeof(Melreza.WebStore.Extensibility.Project.PropertyPages.IPropertyPageProjectConfiguration).GUID) 
            {
                // Hands the Configuration object to property pages; GetIUnknownForObject adds a
                // reference that the caller owns.
                ppvObject = Marshal.GetIUnknownForObject(this.Configuration);
                return VSConstants.S_OK;
            }
            // base.GetSite is used because GetSite here returns this project, and asking it would
            // recurse into this method.
            IServiceProvider oleIsp = base.GetSite();
            if (oleIsp == null)
            {
                ppvObject = IntPtr.Zero;
                // S_FALSE with a null pointer signals that no outer site exists yet.
                return VSConstants.S_FALSE;
            }

            return oleIsp.QueryService(ref guidService, ref riid, out ppvObject);
        }

        #endregion

        private string ModifyCLSIDList(string clsIdList, Action<List<Guid>> action)
        {
            // Empty entries such as one after a trailing semicolon are dropped, each entry is
            // trimmed and parsed, and a malformed GUID throws FormatException; the result is
            // rejoined in braced "B" format.
            List<Guid> guids = clsIdList.Split(';').Where(s => !string.IsNullOrEmpty(s)).Select(s => new Guid(s.Trim())).ToList();
            action(guids);
            return string.Join(";", guids.Select(g => g.ToString("B")));
        }

        private bool IsMyFlavorGuid(ref Guid guidFlavor)
        {
            // Matches only this flavor's project factory GUID.
            return guidFlavor.Equals(GuidList.guidMelreza_ProjectFactory);
        }
        /// <summary>
        /// gets the msbuild project associated with this project
        /// </summary>
        /// <returns></returns>
        private Microsoft.Build.Evaluation.Project GetCurrentProject()
        {
            object projectName = null;
            // Convert.ToString turns a null name into an empty string.
            this._innerVsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out projectName);
            string realProjectName = Convert.ToString(projectName);
            // Single throws when no loaded MSBuild project, or more than one, has an
            // MSBuildProjectName whose unevaluated value equals the name.
            return ProjectCollection.GlobalProjectCollection.LoadedProjects.Where(o => o.Properties.Any(p => p.Name == "MSBuildProjectName" && p.UnevaluatedValue == realProjectName)).Single();
        }
    }
}
