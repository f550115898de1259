using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// Melreza Project Flavored Configuration object
    /// </summary>
    public class MelrezaProjectFlavorCfg : IVsProjectFlavorCfg
    {
        MelrezaProject _project;
        IVsProjectFlavorCfg _innerProjectFlavorConfiguration;
        IVsCfg _baseProjectConfig;
        private bool _isClosed;

        /// <summary>
        /// The constructur of the MelrezaProjectFlavorCfg
        /// </summary>
        /// <param name="project"></param>
        /// <param name="baseProjectConfig"></param>
        /// <param name="innerConfiguration"></param>
        public MelrezaProjectFlavorCfg(MelrezaProject project, IVsCfg baseProjectConfig, IVsProjectFlavorCfg innerConfiguration)
        {
            // Save information
            this._project = project;
            this._baseProjectConfig = baseProjectConfig;
            this._innerProjectFlavorConfiguration = innerConfiguration;
        }

        #region IVsProjectFlavorCfg Members

        /// <summary>
        /// Closes the project configuration
        /// </summary>
        /// <returns></returns>
        public int Close()
        {
            // A second Close returns E_UNEXPECTED instead of closing the inner configuration
            // twice.
            if (this._isClosed)
                return VSConstants.E_UNEXPECTED;

            // Call inner configuration
            if (this._innerProjectFlavorConfiguration != null)
            {
                int hr = this._innerProjectFlavorConfiguration.Close();

                // On failure the inner reference is kept and _isClosed stays false, so Close can
                // be retried.
                if (ErrorHandler.Failed(hr))
                    return hr;

                this._innerProjectFlavorConfiguration = null;
            }

            this._isClosed = true;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Return a requested configuration object
        /// </summary>
        /// <param name="iidCfg">Guid that identify the configuration object interface</param>
        /// <param name="ppCfg">Objet to return</param>
        /// <returns>If the method succeeds, it returns S_OK. If it fails, it
        /// returns an error code</returns>
        public int get_CfgType(ref Guid iidCfg, out IntPtr ppCfg)
        {
            // The out parameter is set before any return, including the E_UNEXPECTED path.
            ppCfg = IntPtr.Zero;

            // A successful Close sets the inner configuration to null, so this check also guards
            // the delegation at the end.
            if (this._isClosed)
                return VSConstants.E_UNEXPECTED;

            // This flavor answers debug and deploy requests itself. Each call builds a fresh
            // object over the same project. The returned interface pointer carries a COM reference
            // that the caller owns.
            if (iidCfg == typeof(IVsDebuggableProjectCfg).GUID)
            {
                DebugCfg dbgCfg = new DebugCfg(this._project);
                ppCfg = Marshal.GetComInterfaceForObject(dbgCfg, typeof(IVsDebuggableProjectCfg));
                return VSConstants.S_OK;
            }

            if (iidCfg == typeof(IVsDeployableProjectCfg).GUID)
            {
                DeployCfg deployCfg = new DeployCfg(this._project);
                ppCfg = Marshal.GetComInterfaceForObject(deployCfg, typeof(IVsDeployableProjectCfg));
                return VSConstants.S_OK;
            }

            // Delegate to inner project
            return this._innerProjectFlavorConfiguration.get_CfgType(ref iidCfg, out ppCfg);
        }

        #endregion
    }
}
