/*
 * Helpers shared by the test classes. They make unique temp folders, a target assembly, project
 * files holding the flavor's fragment, SHA-1 file names and free ports, and they pump window
 * messages. ServicesFixture starts the services executable under mono with a two-seller file and
 * waits for its listening line. The "Services" collection shares that one process across classes.
 * The assembly attribute turns off parallel runs, so MSBuild's global collection, Console.Out and
 * the thread's synchronization context are never used by two tests at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Melreza.WebStore.Client;
using VisualStudioHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melreza.WebStore.Extensibility.Tests
{
    /// <summary>
    /// Melreza projects opened as the Visual Studio stand-in opens them, in a folder of their own.
    /// </summary>
    public static class TestProject
    {
        /// <summary>
        /// Seller IDs written into the fixture's sellers file as ACME and GLOBEX.
        /// </summary>
        public static readonly Guid Acme = new Guid("6F1A2B3C-4D5E-4F60-8A9B-0C1D2E3F4A5B");
        public static readonly Guid Globex = new Guid("7A8B9C0D-1E2F-4A3B-9C4D-5E6F7A8B9C0D");

        public static string NewFolder()
        {
            // A new folder under the temp path for each call, named with 32 hex digits of a fresh
            // Guid.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melreza-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// A built assembly for TargetPath: a copy of the client library.
        /// </summary>
        public static string NewTarget()
        {
            string target = Path.Combine(NewFolder(), "Target.dll");
            // Any built assembly will do. The client library is at hand and has a real version for
            // AssemblyName.GetAssemblyName.
            File.Copy(typeof(WebStoreContextSettings).Assembly.Location, target);
            return target;
        }

        public static string Write(string fragment, string targetPath = "")
        {
            string file = Path.Combine(NewFolder(), "Extension" + Guid.NewGuid().ToString("N") + ".csproj");
            // The fragment is pasted in raw, so it must be well-formed XML. The FlavorProperties
            // GUID must equal GuidList.guidMelreza_ProjectFactory, or HostedProject finds no
            // settings. An empty targetPath gives an empty TargetPath.
            File.WriteAllText(file, "<Project><PropertyGroup><AssemblyName>SampleExtension</AssemblyName><TargetPath>" + targetPath + "</TargetPath></PropertyGroup>"
                + "<ProjectExtensions><VisualStudio><FlavorProperties GUID=\"{471EC4BB-E47E-4229-A789-D1F5F83B52D4}\">" + fragment
                + "</FlavorProperties></VisualStudio></ProjectExtensions></Project>");
            return file;
        }

        public static HostedProject Open(string fragment, string targetPath = "")
        {
            return new HostedProject(Write(fragment, targetPath));
        }

        public static string Sha1(string file)
        {
            using (SHA1 sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so the caller can
            // bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs the window messages, as the host's message loop does, until done says so.
        /// </summary>
        public static void Pump(Func<bool> done)
        {
            // Fails after 30 seconds. Each round runs queued messages, including posted
            // continuations, then sleeps 10 ms.
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// The WebStore services stand-in, started as its own process with two sellers.
    /// </summary>
    public sealed class ServicesFixture : IDisposable
    {
        private readonly Process _process;

        public ServicesFixture()
        {
            string folder = TestProject.NewFolder();
            string sellers = Path.Combine(folder, "sellers.txt");
            // One line per seller: the Guid in default "D" format, a space, then the name.
            File.WriteAllText(sellers, TestProject.Acme + " ACME\n" + TestProject.Globex + " GLOBEX\n");
            this.InstallFolder = Path.Combine(folder, "installed");
            int port = TestProject.FreePort();
            this.ServicesPath = new Uri("http://127.0.0.1:" + port + "/WebStore/");
            ManualResetEvent listening = new ManualResetEvent(false);
            // Arguments are the executable beside the tests, the port, the sellers file and the
            // install folder, with paths quoted in case of spaces. Redirecting output requires
            // UseShellExecute false.
            this._process = new Process { StartInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melreza.WebStore.Services.exe"), port, sellers, this.InstallFolder)) { UseShellExecute = false, RedirectStandardOutput = true } };
            this._process.OutputDataReceived += (sender, e) =>
            {
                // Data is null when the output stream ends. The line announcing the listener
                // releases the wait below.
                if (e.Data != null && e.Data.StartsWith("WebStore services stand-in listening"))
                    listening.Set();
            };
            this._process.Start();
            this._process.BeginOutputReadLine();
            // Construction fails if the services have not announced themselves within 30 seconds.
            Assert.True(listening.WaitOne(TimeSpan.FromSeconds(30)), "the services stand-in did not start");
        }

        public Uri ServicesPath { get; private set; }

        public string InstallFolder { get; private set; }

        public int ProcessId
        {
            get { return this._process.Id; }
        }

        public void Dispose()
        {
            // Kill ends the services process once the collection has finished.
            this._process.Kill();
            this._process.Dispose();
        }
    }

    /// <summary>
    /// Binds the name in [Collection("Services")] to one ServicesFixture, created before the first
    /// class of the collection runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("Services")]
    public class ServicesCollection : ICollectionFixture<ServicesFixture>
    {
    }
}
