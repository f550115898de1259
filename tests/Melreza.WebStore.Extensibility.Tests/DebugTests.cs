/*
 * Checks with Moq mocks of the debugger interfaces that DebugCfg asks a module to load symbols
 * only when the module's file is the hash-named installed copy of the project's target and no
 * symbol location is known yet. DebugLaunch runs first so the configuration has hashed TargetPath.
 * A module-load event then hands it a program whose enumerator yields four mocked modules, and
 * each module's LoadSymbols calls are counted. The services process comes from the shared
 * collection fixture.
 */
using System;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Moq;
using VisualStudioHost;
using Xunit;

namespace Melreza.WebStore.Extensibility.Tests
{
    /// <summary>
    /// Joining this collection gives the class the one ServicesFixture instance shared with the
    /// other classes of the collection.
    /// </summary>
    [Collection("Services")]
    public class DebugTests
    {
        private readonly ServicesFixture _services;

        public DebugTests(ServicesFixture services)
        {
            this._services = services;
        }

        /// <summary>
        /// Moq needs a named delegate type for this callback because Next has a ref parameter,
        /// which Action cannot carry.
        /// </summary>
        private delegate void NextCallback(uint celt, IDebugModule2[] rgelt, ref uint pceltFetched);

        [Fact]
        public void ModulesLoadSymbolsOnlyWhereTheirFileIsTheTargetAssembly()
        {
            string target = TestProject.NewTarget();
            // Only ServicesPath is set, pointing at the fixture's running services so the launch
            // can ask them for their process.
            HostedProject hosted = TestProject.Open("<ServicesPath>" + this._services.ServicesPath + "</ServicesPath>", target);
            DebugCfg debugCfg = new DebugCfg(hosted.Project);
            // The launch asks the services for their process and hashes TargetPath, then stops at the debugger service (WPF).
            Assert.ThrowsAny<Exception>(() => debugCfg.DebugLaunch(0));

            string folder = TestProject.NewFolder();
            string other = Path.Combine(folder, "Other.dll");
            File.WriteAllBytes(other, new byte[] { 1, 2, 3 });
            // The four modules differ in one way each. targetModule is the hash-named copy with no
            // symbol location. withSymbols is the same copy but already has a .pdb. otherModule is
            // a hash-named copy of another file. notInstalled is the target itself, whose name is
            // not its hash.
            Mock<IDebugModule3> targetModule = Module("Target", InstalledCopy(target, folder), null);
            Mock<IDebugModule3> withSymbols = Module("WithSymbols", InstalledCopy(target, folder), "Target.pdb");
            Mock<IDebugModule3> otherModule = Module("Other", InstalledCopy(other, folder), null);
            Mock<IDebugModule3> notInstalled = Module("NotInstalled", target, null);
            IDebugModule2[] modules = { targetModule.Object, withSymbols.Object, otherModule.Object, notInstalled.Object };

            Mock<IEnumDebugModules2> enumerator = new Mock<IEnumDebugModules2>();
            // GetCount hands back this local through its out parameter, so the caller sees 4.
            uint count = (uint)modules.Length;
            enumerator.Setup(e => e.GetCount(out count)).Returns(VSConstants.S_OK);
            // The callback copies all four modules whatever celt says and reports celt as fetched,
            // so rgelt must have at least four slots or CopyTo throws.
            enumerator.Setup(e => e.Next(It.IsAny<uint>(), It.IsAny<IDebugModule2[]>(), ref It.Ref<uint>.IsAny))
                .Callback(new NextCallback((uint celt, IDebugModule2[] rgelt, ref uint pceltFetched) =>
                {
                    modules.CopyTo(rgelt, 0);
                    pceltFetched = celt;
                }))
                .Returns(VSConstants.S_OK);
            IEnumDebugModules2 enumModules = enumerator.Object;
            Mock<IDebugProgram2> program = new Mock<IDebugProgram2>();
            program.Setup(p => p.EnumModules(out enumModules)).Returns(VSConstants.S_OK);

            // The event is told apart by the IID of IDebugModuleLoadEvent2, passed by ref. Only
            // the program and this IID are supplied.
            Guid moduleLoad = typeof(IDebugModuleLoadEvent2).GUID;
            debugCfg.Event(null, null, program.Object, null, null, ref moduleLoad, 0);

            // Exactly one call proves both checks apply. withSymbols fails only the
            // symbol-location check, while otherModule and notInstalled fail only the file check.
            targetModule.Verify(m => m.LoadSymbols(), Times.Once());
            foreach (Mock<IDebugModule3> module in new[] { withSymbols, otherModule, notInstalled })
                module.Verify(m => m.LoadSymbols(), Times.Never());
        }

        /// <summary>
        /// A copy named by the hex SHA-1 of its content, as the services install assemblies.
        /// </summary>
        private static string InstalledCopy(string file, string folder)
        {
            // The name is the lowercase hex SHA-1 of the content plus ".dll". Overwrite is true
            // because targetModule and withSymbols both copy the target to the same path, and the
            // second File.Copy would otherwise throw.
            string copy = Path.Combine(folder, TestProject.Sha1(file) + ".dll");
            File.Copy(file, copy, true);
            return copy;
        }

        private static Mock<IDebugModule3> Module(string name, string url, string symbolLocation)
        {
            Mock<IDebugModule3> module = new Mock<IDebugModule3>();
            // Whatever fields are asked for, GetInfo fills info[0] with the given name, URL and
            // symbol location.
            module.Setup(m => m.GetInfo(It.IsAny<enum_MODULE_INFO_FIELDS>(), It.IsAny<MODULE_INFO[]>()))
                .Callback((enum_MODULE_INFO_FIELDS fields, MODULE_INFO[] info) => info[0] = new MODULE_INFO { m_bstrName = name, m_bstrUrl = url, m_bstrUrlSymbolLocation = symbolLocation })
                .Returns(VSConstants.S_OK);
            return module;
        }
    }
}
