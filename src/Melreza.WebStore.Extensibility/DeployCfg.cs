/*
 * Runs Visual Studio's deploy contract for one project configuration. Callers register status
 * callbacks under cookies, and StartDeploy asks every callback whether to go on, then runs the
 * deployment on a thread-pool task. That task writes progress to the output pane and tells every
 * callback at the end whether it succeeded. The running task and its cancellation source are kept
 * in fields, and IsDeploying reads the task's state for QueryStartDeploy, QueryStatusDeploy and
 * StopDeploy. The callback dictionary is locked on each access and copied before any callback is
 * called, so callbacks run outside the lock.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// Deploy configuration: sends the project's built extension to the WebStore services.
    /// </summary>
    public class DeployCfg : IVsDeployableProjectCfg
    {
        private readonly MelrezaProject _project;
        /// <summary>
        /// Callbacks keyed by the cookie handed out in AdviseDeployStatusCallback, which
        /// UnadviseDeployStatusCallback removes again.
        /// </summary>
        private readonly Dictionary<uint, IVsDeployStatusCallback> _callbacks = new Dictionary<uint, IVsDeployStatusCallback>();
        /// <summary>
        /// Starts at 0 and is pre-incremented, so the first cookie is 1 and the second is 2.
        /// </summary>
        private uint _lastCookie;
        /// <summary>
        /// Null until the first started deployment; afterwards it holds the last task even when it
        /// has finished.
        /// </summary>
        private Task _deployment;
        private CancellationTokenSource _cancellation;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="project">The Melreza project.</param>
        public DeployCfg(MelrezaProject project)
        {
            _project = project;
        }

        private bool IsDeploying
        {
            // Before any deployment the task is null, so this gives false; once the task has
            // finished it is false again.
            get { return _deployment != null && !_deployment.IsCompleted; }
        }

        public int AdviseDeployStatusCallback(IVsDeployStatusCallback pIVsDeployStatusCallback, out uint pdwCookie)
        {
            pdwCookie = ++_lastCookie;
            lock (_callbacks)
                _callbacks.Add(pdwCookie, pIVsDeployStatusCallback);
            return VSConstants.S_OK;
        }

        public int UnadviseDeployStatusCallback(uint dwCookie)
        {
            lock (_callbacks)
                _callbacks.Remove(dwCookie);
            return VSConstants.S_OK;
        }

        public int QueryStartDeploy(uint dwOptions, int[] pfSupported, int[] pfReady)
        {
            if (pfSupported != null && pfSupported.Length > 0)
                pfSupported[0] = 1;
            if (pfReady != null && pfReady.Length > 0)
                pfReady[0] = this.IsDeploying ? 0 : 1;
            return VSConstants.S_OK;
        }

        public int StartDeploy(IVsOutputWindowPane pIVsOutputWindowPane, uint dwOptions)
        {
            // Starts at 1 and is ANDed with each callback's answer. Answers 1, 0 and 1 give 0;
            // with no callbacks it stays 1 and the deployment goes ahead.
            int canContinue = 1;
            foreach (IVsDeployStatusCallback callback in this.GetCallbacks())
            {
                int fContinue = 1;
                callback.OnStartDeploy(ref fContinue);
                canContinue &= fContinue;
            }
            if (canContinue == 0)
            {
                // A refused deployment still tells every callback it ended unsuccessfully,
                // synchronously and before StartDeploy returns.
                this.EndDeploy(false);
                return VSConstants.S_OK;
            }

            _cancellation = new CancellationTokenSource();
            // StartDeploy returns at once. The caller learns of completion through
            // QueryStatusDeploy, WaitDeploy or the OnEndDeploy callbacks.
            _deployment = Task.Run(() => this.Deploy(pIVsOutputWindowPane, _cancellation.Token));
            return VSConstants.S_OK;
        }

        public int QueryStatusDeploy(out int pfDeployDone)
        {
            pfDeployDone = this.IsDeploying ? 0 : 1;
            return VSConstants.S_OK;
        }

        public int WaitDeploy(uint dwMilliseconds, int fTickWhenMessageQNotEmpty)
        {
            // The uint is cast unchecked, so 0xFFFFFFFF becomes -1, which Task.Wait treats as
            // waiting without limit. Whether the wait timed out is not reported; S_OK comes back
            // either way.
            if (_deployment != null)
                _deployment.Wait((int)dwMilliseconds);
            return VSConstants.S_OK;
        }

        public int StopDeploy(int fSync)
        {
            if (this.IsDeploying)
            {
                // The token reaches DeploymentHandler.Deploy, where it ends the timeout wait. The
                // resulting OperationCanceledException is caught in Deploy and reported as a
                // failed deployment.
                _cancellation.Cancel();
                // A nonzero fSync blocks until the task has finished, including its OnEndDeploy
                // notifications.
                if (fSync != 0)
                    _deployment.Wait();
            }
            return VSConstants.S_OK;
        }

        public int Commit(uint dwReserved)
        {
            return VSConstants.S_OK;
        }

        public int Rollback(uint dwReserved)
        {
            return VSConstants.S_OK;
        }

        private void Deploy(IVsOutputWindowPane outputPane, CancellationToken cancellationToken)
        {
            bool successful = false;
            try
            {
                // Each progress line from DeploymentHandler gets a newline. The thread-safe output
                // call is used because this runs on a thread-pool thread.
                string installed = DeploymentHandler.Deploy(_project.Configuration, line => outputPane.OutputStringThreadSafe(line + Environment.NewLine), cancellationToken);
                outputPane.OutputStringThreadSafe(installed + Environment.NewLine + "Deploy succeeded." + Environment.NewLine);
                successful = true;
            }
            catch (Exception ex)
            {
                // Any failure ends up here as one line with only the exception message: a missing
                // assembly, a timeout, an HTTP error, a bad ServicesPath or a cancellation.
                outputPane.OutputStringThreadSafe("Deploy failed: " + ex.Message + Environment.NewLine);
            }
            // Runs on both the success and failure paths, from the task's thread.
            this.EndDeploy(successful);
        }

        private void EndDeploy(bool successful)
        {
            foreach (IVsDeployStatusCallback callback in this.GetCallbacks())
                callback.OnEndDeploy(successful ? 1 : 0);
        }

        /// <summary>
        /// The copy taken under the lock lets callbacks be invoked without holding it.
        /// </summary>
        private IVsDeployStatusCallback[] GetCallbacks()
        {
            lock (_callbacks)
                return _callbacks.Values.ToArray();
        }
    }
}
