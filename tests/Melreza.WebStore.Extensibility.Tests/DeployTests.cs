/*
 * Runs deployment end to end against the fixture's services. Each test writes a project with a
 * settings fragment and a target assembly, deploys through Program.Deploy with console output
 * captured, then checks the reported text and the installed file. One test packages the target
 * with DeploymentHandler.CreatePackage instead and reads the package back to check its metadata
 * and its single assembly part.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Security;
using VisualStudioHost;
using Xunit;
using ExtensionPackage = Melreza.WebStore.Extensions.Package;

namespace Melreza.WebStore.Extensibility.Tests
{
    [Collection("Services")]
    public class DeployTests
    {
        private readonly ServicesFixture _services;

        public DeployTests(ServicesFixture services)
        {
            this._services = services;
        }

        [Fact]
        public void DeployInstallsTheBuiltExtensionForTheSeller()
        {
            string target = TestProject.NewTarget();
            string output;
            // Output goes into the assertion message so a failed deploy shows its log.
            Assert.True(Deploy(TestProject.Open(this.Settings(TestProject.Globex), target), out output), output);
            // The version is read from the target file itself, and GLOBEX is the name the
            // fixture's sellers file gives that Guid.
            Assert.Contains("Installed SampleExtension " + AssemblyName.GetAssemblyName(target).Version + " (Seller, seller GLOBEX)", output);
            Assert.Contains("Deploy succeeded.", output);
            // The services are expected to store the assembly under their install folder, named by
            // the SHA-1 of its content.
            Assert.True(File.Exists(Path.Combine(this._services.InstallFolder, TestProject.Sha1(target) + ".dll")));
        }

        [Fact]
        public void DeployFailsWithTheReason()
        {
            string output;
            // A fresh random Guid is in no sellers file, so the services reject it with a 400 and
            // the reason.
            Assert.False(Deploy(TestProject.Open(this.Settings(Guid.NewGuid()), TestProject.NewTarget()), out output));
            Assert.Contains(": 400 Unknown seller", output);
            Assert.Contains("Deploy ended: failure", output);

            // A TargetPath with no file behind it gives a different message, "Deploy failed",
            // which names the path.
            Assert.False(Deploy(TestProject.Open(this.Settings(TestProject.Acme), "/extension/Missing.dll"), out output));
            Assert.Contains("Deploy failed: The project's assembly is not built: /extension/Missing.dll", output);
        }

        [Fact]
        public void PackageHoldsTheMetadataAndThePrimaryAssembly()
        {
            string target = TestProject.NewTarget();
            string extendedMetadata = "<x:Package.ExtendedMetadata xmlns:x=\"http://schemas.melreza.org/Extensions/1.0/\"><x:Description>Sample</x:Description><x:Icon>AQID</x:Icon></x:Package.ExtendedMetadata>";
            // SecurityElement.Escape turns the XML into text, so the fragment stores it as the
            // ExtendedMetadata property's value rather than as child elements.
            HostedProject hosted = TestProject.Open("<IsPlatformExtension>True</IsPlatformExtension><ExtendedMetadata>" + SecurityElement.Escape(extendedMetadata) + "</ExtendedMetadata>", target);

            // The Package wraps what CreatePackage returns, and the using block disposes it after
            // the checks.
            using (ExtensionPackage package = new ExtensionPackage(DeploymentHandler.CreatePackage(hosted.Project.Configuration, target)))
            {
                Assert.Equal("SampleExtension", package.Code);
                Assert.Equal(AssemblyName.GetAssemblyName(target).Version, package.Version);
                Assert.Equal(ExtensionPackage.PackageScope.Platform, package.Scope);
                Assert.Equal("Sample", package.Description);
                // The Icon element's base64 text is expected back as raw bytes.
                Assert.Equal(new byte[] { 1, 2, 3 }, package.Icon);
                // Single also asserts that the package holds exactly one assembly part.
                PackagePart assembly = package.GetAssemblyParts().Single();
                using (Stream stream = assembly.GetStream())
                using (MemoryStream content = new MemoryStream())
                {
                    stream.CopyTo(content);
                    // Byte-for-byte equality shows the part is the built file, unchanged.
                    Assert.Equal(File.ReadAllBytes(target), content.ToArray());
                }
            }
        }

        private string Settings(Guid sellerId)
        {
            // SellerId uses the "B" format, with braces. DeployTimeout is set to 20000.
            return "<ServicesPath>" + this._services.ServicesPath + "</ServicesPath><SellerId>" + sellerId.ToString("B") + "</SellerId><DeployTimeout>20000</DeployTimeout>";
        }

        /// <summary>
        /// Deploys as the Visual Studio stand-in does, with its output pane on the console.
        /// </summary>
        private static bool Deploy(HostedProject hosted, out string output)
        {
            // Console.Out is swapped because Program.Deploy writes its output pane to the console.
            // The finally block restores it and fills output on both the return and the exception
            // paths.
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return VisualStudioHost.Program.Deploy(hosted);
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }
    }
}
