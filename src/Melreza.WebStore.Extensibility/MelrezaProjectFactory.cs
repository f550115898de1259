using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Flavor;
using System;
using System.Runtime.InteropServices;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// Project factory for Melreza projects.
    /// Registered using the generic Flavored project factory registration template.
    /// See VsPackage.cs ProvideProjectFactory attribute.
    /// </summary>
    [Guid("471EC4BB-E47E-4229-A789-D1F5F83B52D4")]
    public class MelrezaProjectFactory : FlavoredProjectFactoryBase
    {
        /// <summary>
        /// Every project this factory creates gets this package reference.
        /// </summary>
        private MelrezaPackage _package;
        /// <summary>
        /// Instantiates Melreza PRoject Factory
        /// </summary>
        public MelrezaProjectFactory(MelrezaPackage package)
        {
            _package = package;
        }

        #region Flavored project factory overrides
        /// <summary>
        /// Called by the base Flavored project factory to create the inner project.
        /// When this method is called, you can ask for inner project creation by calling
        /// its base implementation.
        /// </summary>
        /// <param name="outerProjectIUnknown">IUnknown of the outer project, it represents the Flavored project.</param>
        /// <returns>An unintialized object that represent the flavored project. Typically you create an instance of your own implementation of FlavoredProjectBase.</returns>
        /// <remarks>The object returned must at least expose the three mandatory project interfaces,
        /// namely IVsProject, IVsHierarchy and IVsGenericProject</remarks>
        protected override object PreCreateForOuter(System.IntPtr outerProjectIUnknown)
        {
            // A new, uninitialized flavor object is built for each outer project, so nothing is
            // shared between projects except the package. The base factory combines it with the
            // inner project, so it must expose IVsProject, IVsHierarchy and IVsGenericProject.
            return new MelrezaProject(_package);
        }

        #endregion
    }
}
