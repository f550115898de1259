// Stand-in for Visual Studio (see README): the inner project that the C# project system would give the
// flavor. It answers the project's name and the C# property pages list; the rest is not implemented.
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VisualStudioHost
{
    public class InnerProject : IVsHierarchy, IVsUIHierarchy, IOleCommandTarget, IVsProjectFlavorCfgProvider, IVsProjectFlavorCfg
    {
        /// <summary>
        /// The C# project's pages: Application and Build Events.
        /// </summary>
        public const string CSharpPropertyPages = "{5E9A8AC2-4F34-4521-858F-4C248BA31532};{1E78F8DB-6C07-4D61-A18F-7514010ABD56}";

        private readonly string _name;

        public InnerProject(string name)
        {
            this._name = name;
        }

        public int GetProperty(uint itemid, int propid, out object pvar)
        {
            // Only the name and the page list are answered, and the page list is always the two C#
            // pages above. Any other property gives DISP_E_MEMBERNOTFOUND, whereas the C# project
            // system answers many more.
            pvar = propid == (int)__VSHPROPID.VSHPROPID_Name ? this._name
                : propid == (int)__VSHPROPID2.VSHPROPID_PropertyPagesCLSIDList ? CSharpPropertyPages : null;
            return pvar == null ? VSConstants.DISP_E_MEMBERNOTFOUND : VSConstants.S_OK;
        }

        public int CreateProjectFlavorCfg(IVsCfg pBaseProjectCfg, out IVsProjectFlavorCfg ppFlavorCfg)
        {
            ppFlavorCfg = this;
            return VSConstants.S_OK;
        }

        public int get_CfgType(ref Guid iidCfg, out IntPtr ppCfg)
        {
            ppCfg = IntPtr.Zero;
            return VSConstants.E_NOINTERFACE;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }

        public int QueryClose(out int pfCanClose)
        {
            pfCanClose = 1;
            return VSConstants.S_OK;
        }

        public int GetSite(out IServiceProvider ppSP)
        {
            // No service provider is given, unlike the C# project system's hierarchy, which
            // returns its site.
            ppSP = null;
            return VSConstants.E_NOTIMPL;
        }

        public int AdviseHierarchyEvents(IVsHierarchyEvents pEventSink, out uint pdwCookie)
        {
            pdwCookie = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int GetCanonicalName(uint itemid, out string pbstrName)
        {
            pbstrName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetGuidProperty(uint itemid, int propid, out Guid pguid)
        {
            pguid = Guid.Empty;
            return VSConstants.DISP_E_MEMBERNOTFOUND;
        }

        public int GetNestedHierarchy(uint itemid, ref Guid iidHierarchyNested, out IntPtr ppHierarchyNested, out uint pitemidNested)
        {
            ppHierarchyNested = IntPtr.Zero;
            pitemidNested = 0;
            return VSConstants.E_FAIL;
        }

        public int ParseCanonicalName(string pszName, out uint pitemid)
        {
            pitemid = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int QueryStatusCommand(uint itemid, ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        public int ExecCommand(uint itemid, ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        public int SetGuidProperty(uint itemid, int propid, ref Guid rguid) { return VSConstants.E_NOTIMPL; }

        public int SetProperty(uint itemid, int propid, object var) { return VSConstants.E_NOTIMPL; }

        /// <summary>
        /// The site is ignored, so GetSite still returns nothing.
        /// </summary>
        public int SetSite(IServiceProvider psp) { return VSConstants.S_OK; }

        public int UnadviseHierarchyEvents(uint dwCookie) { return VSConstants.E_NOTIMPL; }

        public int Unused0() { return VSConstants.E_NOTIMPL; }

        public int Unused1() { return VSConstants.E_NOTIMPL; }

        public int Unused2() { return VSConstants.E_NOTIMPL; }

        public int Unused3() { return VSConstants.E_NOTIMPL; }

        public int Unused4() { return VSConstants.E_NOTIMPL; }
    }
}
