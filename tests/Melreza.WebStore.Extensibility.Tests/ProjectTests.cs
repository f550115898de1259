/*
 * Exercises the flavored project through HostedProject without the services. The first test reads
 * the property-page list from the hierarchy and the page configuration through QueryService. It
 * then tracks the fragment's dirty flag across edits and a save, and reopens the file to check
 * what was written. The second test checks that Load and Save act only for this flavor's GUID and
 * the project-file storage.
 */
using System;
using System.Runtime.InteropServices;
using Melreza.WebStore.Extensibility.Common;
using Melreza.WebStore.Extensibility.Project.PropertyPages;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VisualStudioHost;
using Xunit;

namespace Melreza.WebStore.Extensibility.Tests
{
    public class ProjectTests
    {
        private const uint ProjectFile = (uint)_PersistStorageType.PST_PROJECT_FILE;

        [Fact]
        public void ProjectListsItsPagesAndKeepsItsSettingsInTheProjectFile()
        {
            // TargetPath names a file that is never created. It is only read back as a string.
            string file = TestProject.Write("<ServicesPath>http://127.0.0.1:1/WebStore/</ServicesPath><SellerId>" + TestProject.Acme.ToString("B") + "</SellerId>", "/extension/Target.dll");
            HostedProject hosted = new HostedProject(file);

            object pages;
            ErrorHandler.ThrowOnFailure(((IVsHierarchy)hosted.Project).GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID2.VSHPROPID_PropertyPagesCLSIDList, out pages));
            // The list is the page's own GUID, then a second fixed CLSID, joined by a semicolon.
            Assert.Equal(typeof(MelrezaPropertyPage).GUID.ToString("B") + ";{5e9a8ac2-4f34-4521-858f-4c248ba31532}", pages);

            Guid service = typeof(IPropertyPageProjectConfiguration).GUID;
            IntPtr pointer;
            // The interface GUID serves as both the service and the interface IID. The returned
            // IUnknown pointer is wrapped as a managed object.
            ErrorHandler.ThrowOnFailure(hosted.Project.QueryService(ref service, ref service, out pointer));
            IPropertyPageProjectConfiguration configuration = (IPropertyPageProjectConfiguration)Marshal.GetObjectForIUnknown(pointer);
            Assert.Equal("SampleExtension", configuration["AssemblyName"]);
            Assert.Equal("/extension/Target.dll", configuration["TargetPath"]);
            Assert.Equal("http://127.0.0.1:1/WebStore/", configuration["ServicesPath"]);

            // Assigning a value equal to the current one leaves the fragment clean (0), while a
            // new DeployTimeout marks it dirty (1).
            configuration["ServicesPath"] = "http://127.0.0.1:1/WebStore/";
            Assert.Equal(0, IsFragmentDirty(hosted));
            configuration["DeployTimeout"] = "5000";
            Assert.Equal(1, IsFragmentDirty(hosted));

            // SaveIfDirty returns true because the fragment is dirty, and the save clears the
            // flag.
            Assert.True(hosted.SaveIfDirty());
            Assert.Equal(0, IsFragmentDirty(hosted));
            // MSBuild's global collection refuses to load a second project from a path it already
            // holds, so the first one is unloaded before reopening the same file.
            ProjectCollection.GlobalProjectCollection.UnloadProject(hosted.MSBuildProject);
            HostedProject reopened = new HostedProject(file);
            Assert.Equal("5000", reopened.Project.Configuration["DeployTimeout"]);
            Assert.Equal(TestProject.Acme.ToString("B"), reopened.Project.Configuration["SellerId"]);
            Assert.Equal(0, IsFragmentDirty(reopened));
        }

        [Fact]
        public void OtherFlavorsAndStoragesLeaveTheSettingsAlone()
        {
            HostedProject hosted = TestProject.Open("<SellerId>mine</SellerId>");
            Guid flavor = GuidList.guidMelreza_ProjectFactory;
            Guid otherFlavor = Guid.NewGuid();

            // A Load under another flavor's GUID, or under user-file storage, must not replace
            // SellerId.
            hosted.Project.Load(ref otherFlavor, ProjectFile, "<SellerId>other flavor</SellerId>");
            hosted.Project.Load(ref flavor, (uint)_PersistStorageType.PST_USER_FILE, "<SellerId>user file</SellerId>");
            Assert.Equal("mine", hosted.Project.Configuration["SellerId"]);

            string fragment;
            // Saving for another flavor gives a null fragment, while the project's own flavor
            // gives exactly its settings.
            hosted.Project.Save(ref otherFlavor, ProjectFile, out fragment, 1);
            Assert.Null(fragment);
            hosted.Project.Save(ref flavor, ProjectFile, out fragment, 1);
            Assert.Equal("<SellerId>mine</SellerId>", fragment);
        }

        /// <summary>
        /// Returns the raw flag for project-file storage: 0 clean, 1 dirty, as the tests assert.
        /// </summary>
        private static int IsFragmentDirty(HostedProject hosted)
        {
            int dirty;
            hosted.Project.IsFragmentDirty(ProjectFile, out dirty);
            return dirty;
        }
    }
}
