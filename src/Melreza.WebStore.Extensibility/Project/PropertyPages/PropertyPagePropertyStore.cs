/*
 * Reads and writes project property values through an IPropertyPageProjectConfiguration service.
 * That service is found from the hierarchy site of the browse objects passed to Initialize. Until
 * one is found, reads return null and writes only raise StoreChanged.
 */
using Melreza.WebStore.Extensibility.Extensions;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System;

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
    public class PropertyPagePropertyStore : IPropertyStore, IDisposable
    {
        private bool disposed;
        private IPropertyPageProjectConfiguration _propertyPageProjectConfiguration;

        public event StoreChangedDelegate StoreChanged;

        /// <summary>
        /// The stored configuration is cleared first. Each IVsBrowseObject then replaces it, so the
        /// last one in the array wins.
        /// </summary>
        public void Initialize(object[] dataObjects)
        {
            this._propertyPageProjectConfiguration = null;
            foreach (object dataObject in dataObjects)
            {
                if (dataObject is IVsBrowseObject)
                {
                    IVsBrowseObject vsBrowseObject = dataObject as IVsBrowseObject;
                    IVsHierarchy hierarchy = null;
                    uint itemid = 0;
                    vsBrowseObject.GetProjectItem(out hierarchy, out itemid);
                    Microsoft.VisualStudio.OLE.Interop.IServiceProvider site = null;
                    hierarchy.GetSite(out site);
                    this._propertyPageProjectConfiguration = site.GetService<IPropertyPageProjectConfiguration>();
                }
            }
        }

        /// <summary>
        /// A null value is stored as empty. StoreChanged is raised even when no configuration is
        /// available.
        /// </summary>
        public void Persist(string propertyName, string propertyValue)
        {
            if (propertyValue == null)
                propertyValue = string.Empty;
            if (this._propertyPageProjectConfiguration != null)
                this._propertyPageProjectConfiguration[propertyName] = propertyValue;
            if (this.StoreChanged == null)
                return;
            this.StoreChanged();
        }

        public string PropertyValue(string propertyName)
        {
            string propertyValue = null;
            if (this._propertyPageProjectConfiguration != null)
                propertyValue = this._propertyPageProjectConfiguration[propertyName];
            return propertyValue;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Disposal only drops the configuration
        /// reference.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;
            if (disposing)
                this._propertyPageProjectConfiguration = null;
            this.disposed = true;
        }
    }
}
