// Stand-in for Visual Studio (see README): the project's properties window. It lists the project's pages,
// creates the Melreza page from its CLSID as COM would (the type that MelrezaProject registers with
// ProvideObject), hands it the project as its browse object and activates it; OK applies, Cancel closes.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Melreza.WebStore.Extensibility;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudioHost
{
    public class PropertiesWindow : Form, IPropertyPageSite, IVsBrowseObject
    {
        private readonly MelrezaProject _project;

        public PropertiesWindow(MelrezaProject project)
        {
            this._project = project;
            this.Text = "Properties";
            this.ClientSize = new Size(760, 420);

            object pages;
            ErrorHandler.ThrowOnFailure(((IVsHierarchy)project).GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID2.VSHPROPID_PropertyPagesCLSIDList, out pages));
            Console.WriteLine("Property pages: " + pages);
            Guid[] pageIds = ((string)pages).Split(';').Select(Guid.Parse).ToArray();
            // The list only shows the page GUIDs and selecting one switches nothing, since only
            // the Melreza page is created. Visual Studio shows each listed page.
            ListBox pageList = new ListBox { Bounds = new Rectangle(8, 8, 180, 370), DataSource = pageIds };
            this.PagePanel = new Panel { Bounds = new Rectangle(196, 8, 556, 370) };
            Button ok = new Button { Text = "OK", Bounds = new Rectangle(596, 388, 75, 24) };
            Button cancel = new Button { Text = "Cancel", Bounds = new Rectangle(677, 388, 75, 24) };
            ok.Click += (sender, e) => this.ApplyAndClose();
            cancel.Click += (sender, e) => this.Close();
            this.Controls.AddRange(new Control[] { pageList, this.PagePanel, ok, cancel });
            this.AcceptButton = ok;
            this.CancelButton = cancel;

            Type pageType = project.GetType().GetCustomAttributes(typeof(ProvideObjectAttribute), true).Cast<ProvideObjectAttribute>()
                .Select(attribute => attribute.ObjectType).Single(type => pageIds.Contains(type.GUID));
            this.Page = (IPropertyPage)Activator.CreateInstance(pageType);
            this.Page.SetPageSite(this);
            this.Page.SetObjects(1, new object[] { this });
            PROPPAGEINFO[] info = new PROPPAGEINFO[1];
            this.Page.GetPageInfo(info);
            Console.WriteLine("Page " + pageType.GUID.ToString("B") + ": " + info[0].pszTitle);
            this.Load += (sender, e) =>
            {
                this.Page.Activate(this.PagePanel.Handle, new[] { new RECT { right = this.PagePanel.Width, bottom = this.PagePanel.Height } }, 0);
                this.Page.Show(Melreza.WebStore.Extensibility.Project.PropertyPages.Constants.SW_SHOW);
            };
            this.FormClosed += (sender, e) => this.Page.Deactivate();
        }

        public Panel PagePanel { get; private set; }

        public IPropertyPage Page { get; private set; }

        public void ApplyAndClose()
        {
            if (this.Page.IsPageDirty() == VSConstants.S_OK)
            {
                this.Page.Apply();
                Console.WriteLine("Applied the page's edits");
            }
            this.Close();
        }

        public int GetProjectItem(out IVsHierarchy pHier, out uint pItemid)
        {
            pHier = this._project;
            pItemid = VSConstants.VSITEMID_ROOT;
            return VSConstants.S_OK;
        }

        public void OnStatusChange(uint dwFlags)
        {
            // The status is only printed, whereas Visual Studio's properties window enables its
            // Apply button when a page reports that it is dirty.
            Console.WriteLine("Page status: " + (dwFlags == Melreza.WebStore.Extensibility.Project.PropertyPages.Constants.PROPPAGESTATUS_DIRTY ? "dirty" : dwFlags.ToString()));
        }

        public void GetLocaleID(out uint pLocaleID)
        {
            pLocaleID = (uint)System.Globalization.CultureInfo.CurrentCulture.LCID;
        }

        public void GetPageContainer(out object ppunk)
        {
            ppunk = null;
        }

        public int TranslateAccelerator(MSG[] pMsg)
        {
            // No keys are translated, so the page gets no accelerators from this site.
            return VSConstants.S_FALSE;
        }
    }
}
