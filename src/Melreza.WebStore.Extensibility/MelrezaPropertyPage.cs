/*
 * A COM property page that Visual Studio drives through SetPageSite, SetObjects, Activate, Show,
 * Move and Apply. It keeps a lazily created view and a store over the objects passed to
 * SetObjects. The view reads values through GetValueForProperty and reports each edit through
 * PropertyChanged. Edits wait in a dictionary, which makes the page dirty, until Apply persists
 * them in one pass and refreshes the view. Deactivate disposes the view, and the next member that
 * touches View builds a new one.
 */
using Melreza.WebStore.Extensibility.Project;
using Melreza.WebStore.Extensibility.Project.PropertyPages;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Constants = Melreza.WebStore.Extensibility.Project.PropertyPages.Constants;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// The Melreza property page that Visual Studio shows in a Melreza project's properties.
    /// </summary>
    [ComVisible(true)]
    [Guid("FF49AF6C-F325-4CFE-8C63-C476C95E8025")]
    public class MelrezaPropertyPage : IPropertyPage, IPageViewSite
    {
        private readonly PropertyPagePropertyStore _propertyStore = new PropertyPagePropertyStore();
        /// <summary>
        /// Keyed by property name, so a later edit replaces an earlier one. Editing SellerId to "a"
        /// and then "b" persists only "b".
        /// </summary>
        private readonly Dictionary<string, string> _editedProperties = new Dictionary<string, string>();
        private IPropertyPageSite _pageSite;
        private MelrezaPropertyPageView _view;

        public MelrezaPropertyPage()
        {
            // Stays subscribed for the page's lifetime; OnStoreChanged refreshes only a view that
            // currently exists.
            _propertyStore.StoreChanged += this.OnStoreChanged;
        }

        private MelrezaPropertyPageView View
        {
            // GetPageInfo, Show, Move and TranslateAccelerator also create the view when none
            // exists, even before Activate.
            get { return _view ?? (_view = new MelrezaPropertyPageView(this)); }
        }

        #region IPropertyPage Members

        public void SetPageSite(IPropertyPageSite pPageSite)
        {
            _pageSite = pPageSite;
        }

        /// <summary>
        /// Only the first rectangle of pRect is used, so the array must hold at least one.
        /// </summary>
        public void Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
        {
            // The view fills itself asynchronously; the window's message loop completes it.
            this.View.Initialize(Control.FromHandle(hWndParent), ToRectangle(pRect[0]));
        }

        public void Deactivate()
        {
            if (_view != null)
            {
                _view.Dispose();
                // Clearing the field makes the next View access build a fresh view and keeps store
                // refreshes from reaching the disposed one.
                _view = null;
            }
        }

        public void GetPageInfo(PROPPAGEINFO[] pPageInfo)
        {
            PROPPAGEINFO info = new PROPPAGEINFO();
            // cb must carry the structure's own size.
            info.cb = (uint)Marshal.SizeOf(typeof(PROPPAGEINFO));
            info.pszTitle = "Melreza";
            info.SIZE.cx = this.View.ViewSize.Width;
            info.SIZE.cy = this.View.ViewSize.Height;
            pPageInfo[0] = info;
        }

        public void SetObjects(uint cObjects, object[] ppunk)
        {
            // A count of zero hands the store an empty array, whatever ppunk holds.
            _propertyStore.Initialize(cObjects == 0 ? new object[0] : ppunk);
        }

        public void Show(uint nCmdShow)
        {
            // SW_HIDE hides the view; any other show command shows it.
            if (nCmdShow == Constants.SW_HIDE)
                this.View.HideView();
            else
                this.View.ShowView();
        }

        public void Move(RECT[] pRect)
        {
            this.View.MoveView(ToRectangle(pRect[0]));
        }

        public int IsPageDirty()
        {
            // S_OK means dirty and S_FALSE clean. Any pending edit counts, even one whose value
            // equals the stored value.
            return _editedProperties.Count > 0 ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Apply()
        {
            // The edits are taken out before persisting, so if a Persist throws, the later edits
            // are left unpersisted and the page reads as clean.
            KeyValuePair<string, string>[] edits = _editedProperties.ToArray();
            _editedProperties.Clear();
            // The store tells of each persisted edit; the view refreshes once, after the last one.
            _propertyStore.StoreChanged -= this.OnStoreChanged;
            try
            {
                foreach (KeyValuePair<string, string> edit in edits)
                    _propertyStore.Persist(edit.Key, edit.Value);
            }
            finally
            {
                // Resubscribes even when a Persist throws.
                _propertyStore.StoreChanged += this.OnStoreChanged;
            }
            // When nothing was applied, the view is not refreshed.
            if (edits.Length > 0)
                this.OnStoreChanged();
            return VSConstants.S_OK;
        }

        public void Help(string pszHelpDir)
        {
        }

        public int TranslateAccelerator(MSG[] pMsg)
        {
            // The first OLE message becomes a WinForms Message for the view, and the view's result
            // is passed back as the HRESULT.
            Message message = Message.Create(pMsg[0].hwnd, (int)pMsg[0].message, pMsg[0].wParam, pMsg[0].lParam);
            return this.View.ProcessAccelerator(ref message);
        }

        #endregion

        #region IPageViewSite Members

        public void PropertyChanged(string propertyName, string propertyValue)
        {
            _editedProperties[propertyName] = propertyValue;
            // Without a page site the edit is still recorded; only the dirty notice is skipped.
            if (_pageSite != null)
                _pageSite.OnStatusChange(Constants.PROPPAGESTATUS_DIRTY);
        }

        public string GetValueForProperty(string propertyName)
        {
            // Values come from the store, not from pending edits.
            return _propertyStore.PropertyValue(propertyName);
        }

        #endregion

        private void OnStoreChanged()
        {
            if (_view != null)
                _view.RefreshPropertyValues();
        }

        private static Rectangle ToRectangle(RECT rect)
        {
            // RECT holds edges. Left 10, top 20, right 110 and bottom 70 give a rectangle 100 wide
            // and 50 high.
            return Rectangle.FromLTRB(rect.left, rect.top, rect.right, rect.bottom);
        }
    }
}
