// Stand-in for Visual Studio (see README): opens a Melreza project the way Visual Studio's project
// aggregator does, with an inner project standing for the C# project, and keeps the flavor's fragment in the
// project file. It does the host's part and no more.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Melreza.WebStore.Extensibility;
using Melreza.WebStore.Extensibility.Common;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Shell.Flavor;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudioHost
{
    public class HostedProject
    {
        public HostedProject(string projectFile)
        {
            // Outside Visual Studio, MSBuild finds its tools beside MSBUILD_EXE_PATH, else asks Visual Studio's setup API (COM), which Mono lacks.
            if (Environment.GetEnvironmentVariable("MSBUILD_EXE_PATH") == null)
                Environment.SetEnvironmentVariable("MSBUILD_EXE_PATH", typeof(HostedProject).Assembly.Location);
            // As the C# project system does: the project file in MSBuild's global collection; imports that this
            // machine lacks (the .NET SDK's) are skipped, the project file states AssemblyName and TargetPath.
            this.MSBuildProject = new Microsoft.Build.Evaluation.Project(projectFile, null, null, ProjectCollection.GlobalProjectCollection, ProjectLoadSettings.IgnoreMissingImports);

            // As MelrezaPackage.Initialize and the aggregator do: the factory creates the flavored project.
            MelrezaProjectFactory factory = new MelrezaProjectFactory(new MelrezaPackage());
            this.Project = (MelrezaProject)typeof(FlavoredProjectFactoryBase)
                .GetMethod("PreCreateForOuter", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null)
                .Invoke(factory, new object[] { IntPtr.Zero });

            IntPtr inner = Marshal.GetIUnknownForObject(new InnerProject(this.MSBuildProject.GetPropertyValue("MSBuildProjectName")));
            try
            {
                ((IVsAggregatableProjectCorrected)this.Project).SetInnerProject(inner);
            }
            catch (InvalidCastException)
            {
                // SetInnerProject ends by handing the project to Visual Studio's native aggregator, which Mono can't make.
                Console.WriteLine("Inner project set; Visual Studio's native project aggregator is absent here.");
            }
            finally
            {
                Marshal.Release(inner);
            }

            Guid flavor = GuidList.guidMelreza_ProjectFactory;
            ((IPersistXMLFragment)this.Project).Load(ref flavor, (uint)_PersistStorageType.PST_PROJECT_FILE, this.ReadFragment());
        }

        public Microsoft.Build.Evaluation.Project MSBuildProject { get; private set; }

        public MelrezaProject Project { get; private set; }

        /// <summary>
        /// Writes the flavor's fragment back to the project file when the project says it is dirty; true when it did.
        /// </summary>
        public bool SaveIfDirty()
        {
            IPersistXMLFragment persist = this.Project;
            Guid flavor = GuidList.guidMelreza_ProjectFactory;
            int dirty;
            persist.IsFragmentDirty((uint)_PersistStorageType.PST_PROJECT_FILE, out dirty);
            if (dirty == 0 && !this.MSBuildProject.IsDirty)
                return false;
            string fragment;
            persist.Save(ref flavor, (uint)_PersistStorageType.PST_PROJECT_FILE, out fragment, 1);

            XElement visualStudio = this.ReadVisualStudio();
            XElement flavorProperties = FindFlavorProperties(visualStudio);
            if (flavorProperties == null)
            {
                flavorProperties = new XElement("FlavorProperties", new XAttribute("GUID", flavor.ToString("B").ToUpperInvariant()));
                visualStudio.Add(flavorProperties);
            }
            flavorProperties.ReplaceNodes(XElement.Parse("<root>" + fragment + "</root>").Nodes());
            ProjectExtensionsElement extensions = this.FindExtensions();
            if (extensions == null)
            {
                extensions = this.MSBuildProject.Xml.CreateProjectExtensionsElement();
                this.MSBuildProject.Xml.AppendChild(extensions);
            }
            extensions["VisualStudio"] = string.Concat(visualStudio.Nodes());
            this.MSBuildProject.Save();
            return true;
        }

        private string ReadFragment()
        {
            XElement flavorProperties = FindFlavorProperties(this.ReadVisualStudio());
            return flavorProperties == null ? string.Empty : string.Concat(flavorProperties.Nodes());
        }

        /// <summary>
        /// The content of ProjectExtensions/VisualStudio, empty where the project file has none.
        /// </summary>
        private XElement ReadVisualStudio()
        {
            ProjectExtensionsElement extensions = this.FindExtensions();
            return XElement.Parse("<VisualStudio>" + (extensions == null ? string.Empty : extensions["VisualStudio"]) + "</VisualStudio>");
        }

        private ProjectExtensionsElement FindExtensions()
        {
            return this.MSBuildProject.Xml.Children.OfType<ProjectExtensionsElement>().FirstOrDefault();
        }

        private static XElement FindFlavorProperties(XElement visualStudio)
        {
            return visualStudio.Elements().FirstOrDefault(e => e.Name.LocalName == "FlavorProperties"
                && Guid.TryParse((string)e.Attribute("GUID"), out Guid guid) && guid == GuidList.guidMelreza_ProjectFactory);
        }
    }
}
