// Stand-in for Visual Studio (see README): `VisualStudioHost.exe <project file> properties|deploy|debug`
// opens a Melreza project as Visual Studio would and runs one command on it, printing what it did.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Melreza.WebStore.Extensibility;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudioHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: VisualStudioHost.exe <project file> properties|deploy|debug");
                return 2;
            }
            HostedProject hosted = new HostedProject(args[0]);
            Console.WriteLine("Opened " + args[0] + " as a Melreza project");
            int exitCode;
            switch (args[1])
            {
                case "properties":
                    Application.EnableVisualStyles();
                    Application.Run(new PropertiesWindow(hosted.Project));
                    exitCode = 0;
                    break;
                case "deploy":
                    exitCode = Deploy(hosted) ? 0 : 1;
                    break;
                case "debug":
                    exitCode = Debug(hosted);
                    break;
                default:
                    Console.WriteLine("Unknown command " + args[1]);
                    return 2;
            }
            if (hosted.SaveIfDirty())
                Console.WriteLine("Saved the project's settings to " + args[0]);
            return exitCode;
        }

        /// <summary>
        /// The flavor's configuration of the given type, as get_CfgType of the flavor's configuration hands it out.
        /// </summary>
        public static T GetConfiguration<T>(HostedProject hosted, Func<MelrezaProject, T> createAsGetCfgTypeDoes)
        {
            IVsProjectFlavorCfg flavorCfg;
            ErrorHandler.ThrowOnFailure(hosted.Project.CreateProjectFlavorCfg(null, out flavorCfg));
            // MelrezaProjectFlavorCfg.get_CfgType returns Marshal.GetComInterfaceForObject(cfg, typeof(T)); Mono aborts
            // the process building that COM wrapper (T has [Out] array parameters), so the configuration is created here
            // as get_CfgType creates it.
            Console.WriteLine(flavorCfg.GetType().Name + " created; Mono can't hand out " + typeof(T).Name + " through get_CfgType's COM wrapper, creating it as get_CfgType does");
            return createAsGetCfgTypeDoes(hosted.Project);
        }

        public static bool Deploy(HostedProject hosted)
        {
            IVsDeployableProjectCfg deployCfg = GetConfiguration<IVsDeployableProjectCfg>(hosted, project => new DeployCfg(project));
            DeployStatus status = new DeployStatus();
            uint cookie;
            deployCfg.AdviseDeployStatusCallback(status, out cookie);
            ErrorHandler.ThrowOnFailure(deployCfg.StartDeploy(new ConsoleOutputPane(), 0));
            status.Ended.WaitOne();
            deployCfg.UnadviseDeployStatusCallback(cookie);
            Console.WriteLine(status.Successful ? "Deploy ended: success" : "Deploy ended: failure");
            return status.Successful;
        }

        private static int Debug(HostedProject hosted)
        {
            IVsDebuggableProjectCfg debugCfg = GetConfiguration<IVsDebuggableProjectCfg>(hosted, project => new DebugCfg(project));
            int canLaunch;
            debugCfg.QueryDebugLaunch(0, out canLaunch);
            Console.WriteLine("QueryDebugLaunch: " + (canLaunch != 0 ? "can launch" : "can't launch"));
            try
            {
                debugCfg.DebugLaunch(0);
                Console.WriteLine("DebugLaunch succeeded");
                return 0;
            }
            catch (Exception ex)
            {
                // Microsoft's shell needs WPF for its global services (the debugger's among them); Mono has none.
                StackFrame[] frames = new StackTrace(ex).GetFrames();
                MethodBase stoppedIn = frames[Math.Max(0, Array.FindIndex(frames, frame => frame.GetMethod().DeclaringType == typeof(DebugCfg)) - 1)].GetMethod();
                Console.WriteLine("DebugLaunch stopped in " + stoppedIn.DeclaringType.Name + "." + stoppedIn.Name + ": " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        private class DeployStatus : IVsDeployStatusCallback
        {
            public readonly ManualResetEvent Ended = new ManualResetEvent(false);

            public bool Successful { get; private set; }

            public int OnStartDeploy(ref int pfContinue)
            {
                Console.WriteLine("Deploy started");
                pfContinue = 1;
                return VSConstants.S_OK;
            }

            /// <summary>
            /// Always continues, so a deploy here can't be cancelled the way a user can cancel one
            /// in Visual Studio.
            /// </summary>
            public int OnQueryContinueDeploy(ref int pfContinue)
            {
                pfContinue = 1;
                return VSConstants.S_OK;
            }

            public int OnEndDeploy(int fSuccessful)
            {
                this.Successful = fSuccessful != 0;
                this.Ended.Set();
                return VSConstants.S_OK;
            }
        }

        private class ConsoleOutputPane : IVsOutputWindowPane
        {
            public int OutputString(string pszOutputString)
            {
                Console.Write(pszOutputString);
                return VSConstants.S_OK;
            }

            public int OutputStringThreadSafe(string pszOutputString)
            {
                return this.OutputString(pszOutputString);
            }

            /// <summary>
            /// Activate and Hide change nothing on screen, since the pane is the console.
            /// </summary>
            public int Activate() { return VSConstants.S_OK; }

            /// <summary>
            /// Console output stays in place, unlike an Output window pane, which clears its text.
            /// </summary>
            public int Clear() { return VSConstants.S_OK; }

            public int FlushToTaskList() { return VSConstants.S_OK; }

            /// <summary>
            /// The name is fixed and SetName below ignores its argument, whereas a real pane
            /// reports the name it was given.
            /// </summary>
            public int GetName(ref string pbstrPaneName) { pbstrPaneName = "Deploy"; return VSConstants.S_OK; }

            public int Hide() { return VSConstants.S_OK; }

            /// <summary>
            /// Only the text is written and no task item is added, unlike Visual Studio, which also
            /// lists such items in its task list.
            /// </summary>
            public int OutputTaskItemString(string pszOutputString, VSTASKPRIORITY nPriority, VSTASKCATEGORY nCategory, string pszSubcategory, int nBitmap, string pszFilename, uint nLineNum, string pszTaskItemText)
            {
                return this.OutputString(pszOutputString);
            }

            public int OutputTaskItemStringEx(string pszOutputString, VSTASKPRIORITY nPriority, VSTASKCATEGORY nCategory, string pszSubcategory, int nBitmap, string pszFilename, uint nLineNum, string pszTaskItemText, string pszLookupKwd)
            {
                return this.OutputString(pszOutputString);
            }

            public int SetName(string pszPaneName) { return VSConstants.S_OK; }
        }
    }
}
