/*
 * Attaches the Visual Studio managed debugger to the already running service process behind a
 * Melreza project, then loads symbols for the project's build output inside it. DebugLaunch gets
 * the process id from the service through GetProcessId and builds an attach request in
 * GetTargetInfo. It records a SHA-1 hash of the TargetPath file, registers this object for
 * debugger events and starts the attach. Event then scans each program's modules and loads symbols
 * for candidates whose file hash equals the recorded one, so DebugLaunch must run before Event.
 */
using Melreza.WebStore.Client;
using Melreza.WebStore.Client.Internals;
using Melreza.WebStore.Extensibility.Common;
using Melreza.WebStore.Services.Contract.Data.Administration;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Linq;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Project;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// Service side build configuration
    /// </summary>
    public class DebugCfg : IVsDebuggableProjectCfg, IDebugEventCallback2
    {
        /// <summary>
        /// Converted to an HRESULT and reported through the shell whenever LaunchDebugTargets2
        /// returns a failure in DebugLaunch.
        /// </summary>
        internal const int ERROR_ELEVATION_REQUIRED = 740;

        private readonly MelrezaProject _project;
        /// <summary>
        /// SHA-1 hex digest of the project's TargetPath file, set by DebugLaunch and compared by
        /// Event against each candidate module.
        /// </summary>
        private string _targetAssemblyHash;
        /// <summary>
        /// Module hashes keyed by module name, so each name's file is read and hashed at most once
        /// for the life of this instance, across all debug events.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> _modulesHash;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="project">The Melreza project.</param>
        public DebugCfg(MelrezaProject project)
        {
            _project = project;

            _modulesHash = new System.Collections.Generic.Dictionary<string, string>();
        }

        /// <summary>
        /// Launches the debugger with the specified flags.
        /// </summary>
        /// <param name="launchFlags">The launch flags,</param>
        /// <returns>S_OK if the method succeeds; otherwise, an error code. </returns>
        public int DebugLaunch(uint launchFlags)
        {
            VsDebugTargetInfo2 targetInfo = new VsDebugTargetInfo2();
            IntPtr unmanagedTargetInfo = IntPtr.Zero;

            try
            {
                // If this throws (no process with the reported id, or a tier that is not full
                // trust), targetInfo keeps its default zero pDebugEngines, so the finally block
                // frees nothing through it.
                targetInfo = this.GetTargetInfo(launchFlags);

                // The VsDebugTargetInfo2 requires a reference (pointer) to itself.
                unmanagedTargetInfo = Marshal.AllocCoTaskMem((int)targetInfo.cbSize);
                // The unmanaged copy shares the pDebugEngines pointer with targetInfo, so that
                // buffer is freed once, through targetInfo, in the finally block.
                Marshal.StructureToPtr(targetInfo, unmanagedTargetInfo, false);

                string targetPath = _project.ConfigurationPropertiesHandler.PropertyValue("TargetPath", ConfigurationPropertiesHandler.PropertyStore.RawExpression);
                // A missing file yields an empty string; Event loads symbols only for modules
                // whose hash equals this value.
                _targetAssemblyHash=GetAssemblyHash(targetPath);
                    
                
                var vsDebugger = Package.GetGlobalService(typeof(IVsDebugger)) as IVsDebugger;
                // Registration must come before the launch so module events from the attached
                // program reach Event, which removes it when the program is destroyed.
                ErrorHandler.ThrowOnFailure(vsDebugger.AdviseDebugEventCallback(this));

                if (ErrorHandler.Failed((vsDebugger as IVsDebugger2).LaunchDebugTargets2(1, unmanagedTargetInfo)))
                {
                    ErrorHandler.ThrowOnFailure(((IVsUIShell)((System.IServiceProvider)_project).GetService(typeof(SVsUIShell))).ReportErrorInfo(NativeMethods.HRESULT_FROM_WIN32(ERROR_ELEVATION_REQUIRED)));
                }
            }
            finally
            {
                // Both buffers come from AllocCoTaskMem, the engine GUID in GetTargetInfo and the
                // struct copy above, and are freed here whether the launch succeeded or threw.
                if (targetInfo.pDebugEngines != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(targetInfo.pDebugEngines);
                    targetInfo.pDebugEngines = IntPtr.Zero;
                }
                if (unmanagedTargetInfo != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(unmanagedTargetInfo);
                    unmanagedTargetInfo = IntPtr.Zero;
                }
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// This member and the other getters below, apart from QueryDebugLaunch, clear their out
        /// values and return E_NOTIMPL.
        /// </summary>
        public int EnumOutputs(out IVsEnumOutputs ppIVsEnumOutputs)
        {
            ppIVsEnumOutputs = null;
            return VSConstants.E_NOTIMPL;
        }

        public int OpenOutput(string szOutputCanonicalName, out IVsOutput ppIVsOutput)
        {
            ppIVsOutput = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Reports that launching is possible whatever the flags; the process and trust checks
        /// happen later in GetProcessId during DebugLaunch.
        /// </summary>
        public int QueryDebugLaunch(uint grfLaunch, out int pfCanLaunch)
        {
            pfCanLaunch = 1;
            return VSConstants.S_OK;
        }

        public int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
        {
            ppIVsBuildableProjectCfg = null;
            return VSConstants.E_NOTIMPL;
        }

        public int get_CanonicalName(out string pbstrCanonicalName)
        {
            pbstrCanonicalName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int get_DisplayName(out string pbstrDisplayName)
        {
            pbstrDisplayName = null;
            return VSConstants.E_NOTIMPL;
        }

        public int get_IsDebugOnly(out int pfIsDebugOnly)
        {
            pfIsDebugOnly = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int get_IsPackaged(out int pfIsPackaged)
        {
            pfIsPackaged = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int get_IsReleaseOnly(out int pfIsReleaseOnly)
        {
            pfIsReleaseOnly = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int get_IsSpecifyingOutputSupported(out int pfIsSpecifyingOutputSupported)
        {
            pfIsSpecifyingOutputSupported = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int get_Platform(out Guid pguidPlatform)
        {
            pguidPlatform = Guid.Empty;
            return VSConstants.E_NOTIMPL;
        }

        public int get_ProjectCfgProvider(out IVsProjectCfgProvider ppIVsProjectCfgProvider)
        {
            ppIVsProjectCfgProvider = null;
            return VSConstants.E_NOTIMPL;
        }

        public int get_RootURL(out string pbstrRootURL)
        {
            pbstrRootURL = null;
            return VSConstants.E_NOTIMPL;
        }

        public int get_TargetCodePage(out uint puiTargetCodePage)
        {
            puiTargetCodePage = 0;
            return VSConstants.E_NOTIMPL;
        }

        public int get_UpdateSequenceNumber(ULARGE_INTEGER[] puliUSN)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int Event(Microsoft.VisualStudio.Debugger.Interop.IDebugEngine2 pEngine, Microsoft.VisualStudio.Debugger.Interop.IDebugProcess2 pProcess, Microsoft.VisualStudio.Debugger.Interop.IDebugProgram2 pProgram, Microsoft.VisualStudio.Debugger.Interop.IDebugThread2 pThread, Microsoft.VisualStudio.Debugger.Interop.IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
        {
            // A destroyed program ends the session, so the callback is unregistered and no modules
            // are examined.
            if (riidEvent == typeof(IDebugProgramDestroyEvent2).GUID)
            {
                var vsDebugger = Package.GetGlobalService(typeof(IVsDebugger)) as IVsDebugger;
                ErrorHandler.ThrowOnFailure(vsDebugger.UnadviseDebugEventCallback(this));
                return VSConstants.S_OK;
            }

            // Events that carry no program have no modules to inspect.
            if (pProgram == null)
            {
                return VSConstants.S_OK;
            }
            IEnumDebugModules2 debugModuleEnumerator=null;
            ErrorHandler.ThrowOnFailure(pProgram.EnumModules(out debugModuleEnumerator));

            if (debugModuleEnumerator == null)
            {
                return VSConstants.S_OK;
            }
            
            uint celModule = 0;
            // The count sizes the array so Next can fetch every module in one call; slots Next
            // leaves unfilled stay null and are skipped by the null check below.
            ErrorHandler.ThrowOnFailure(debugModuleEnumerator.GetCount(out celModule));
            
            IDebugModule2[] debugModules = new IDebugModule2[celModule];
            uint celFetched = 0;
            ErrorHandler.ThrowOnFailure(debugModuleEnumerator.Next(celModule, debugModules, ref celFetched));

            for (int i = 0; i < debugModules.Length; i++)
            {
                IDebugModule3 debugModule = (IDebugModule3)debugModules[i];
                if (debugModule != null)
                {
                    MODULE_INFO[] moduleInformation = new MODULE_INFO[1];
                    // Name, file path, symbol location and version are requested; only the first
                    // three are read below.
                    enum_MODULE_INFO_FIELDS requestedInformation = enum_MODULE_INFO_FIELDS.MIF_NONE;
                    requestedInformation |= enum_MODULE_INFO_FIELDS.MIF_NAME;
                    requestedInformation |= enum_MODULE_INFO_FIELDS.MIF_URL;
                    requestedInformation |= enum_MODULE_INFO_FIELDS.MIF_URLSYMBOLLOCATION;
                    requestedInformation |= enum_MODULE_INFO_FIELDS.MIF_VERSION;

                    ErrorHandler.ThrowOnFailure(debugModule.GetInfo(requestedInformation, moduleInformation));
                    MODULE_INFO info = moduleInformation[0];
                    // Candidates are modules whose file exists under a 40-hex-digit name and that
                    // report no symbol location; a module at C:\x\MyLib.dll fails the name test
                    // and is never hashed.
                    if(IsPossibleAssemblyMatch(info.m_bstrUrl) && string.IsNullOrEmpty(info.m_bstrUrlSymbolLocation))
                    {
                        // The first sighting of a name hashes its file; later events reuse the
                        // cached value, even if the file under that name has changed since.
                        if(!_modulesHash.ContainsKey(info.m_bstrName))
                        {
                            _modulesHash.Add(info.m_bstrName, GetAssemblyHash(info.m_bstrUrl));
                        }
                        // Equal hashes mean the module file has the same bytes as the project's
                        // TargetPath output, so its symbols are loaded.
                        if(_modulesHash[info.m_bstrName]==_targetAssemblyHash)
                        {
                            ErrorHandler.ThrowOnFailure(debugModule.LoadSymbols());
                        }
                    }
                }
            }
            return VSConstants.S_OK;
        }
        private bool IsPossibleAssemblyMatch(string modulePath)
        {
            if (!System.IO.File.Exists(modulePath))
            {
                return false;
            }
            // Tests only the file name without extension: exactly 40 characters from 0-9 and a-f,
            // either case; 39 or 41 characters, or any other character, fail.
            return System.Text.RegularExpressions.Regex.IsMatch(System.IO.Path.GetFileNameWithoutExtension(modulePath), "^[0-9a-f]{40}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private string GetAssemblyHash(string assemblyPath)
        {
            // A missing file gives an empty string instead of an exception.
            if (!System.IO.File.Exists(assemblyPath))
            {
                return string.Empty;
            }
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // Hashes the whole file with SHA-1 and writes each of the 20 digest bytes as two
                // uppercase hex digits, giving 40 characters; bytes 0x0A 0xFF start the string as
                // "0AFF".
                return string.Concat(sha1.ComputeHash(System.IO.File.ReadAllBytes(assemblyPath)).Select(b => b.ToString("X2")).ToArray());
            }

        }

        private VsDebugTargetInfo2 GetTargetInfo(uint launchFlags)
        {
            Process process = Process.GetProcessById(this.GetProcessId());

            VsDebugTargetInfo2 info = new VsDebugTargetInfo2();
            info.dwProcessId = (uint)process.Id;
            info.cbSize = (uint)Marshal.SizeOf(info);
            // Attaches to the existing process rather than starting one, which is why bstrExe is
            // left empty.
            info.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_AlreadyRunning;
            info.LaunchFlags = launchFlags;
            info.bstrExe = string.Empty;

            // Setup Debug Engines
            Guid managedGuid = VSConstants.DebugEnginesGuids.ManagedOnly_guid;
            // The one-element engine list lives in CoTaskMem owned by the caller; DebugLaunch
            // frees it through pDebugEngines.
            IntPtr guidsPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(managedGuid));
            Marshal.StructureToPtr(managedGuid, guidsPtr, false);
            info.pDebugEngines = guidsPtr;
            info.dwDebugEngineCount = 1;
            return info;
        }

        private int GetProcessId()
        {
            // The context is built from the project's ServicesPath and disposed once the process
            // id has been read.
            using (Melreza.WebStore.Client.Internals.WebStoreContext context = new Melreza.WebStore.Client.Internals.WebStoreContext(new WebStoreContextSettings(this._project.Configuration.ServicesPath)))
            {
                ApplicationTierInformation applicationTierInformation = ((WebStoreContext<ICatalogServiceClient>)context).HeartBeatClient.GetInformation();
                // Only a full-trust tier exposes the executing process information, so any other
                // tier stops the launch with an exception.
                if (!applicationTierInformation.IsFullTrust)
                {
                    throw new Exception("Can't debug application running under medium trust");
                }
                return ((FullTrustApplicationTierInformation)applicationTierInformation).ExecutingProcessInformation.ProcessId;
            }
        }
    }
}
