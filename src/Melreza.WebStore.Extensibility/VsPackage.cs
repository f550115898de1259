using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;

namespace Melreza.WebStore.Extensibility
{
    /// <summary>
    /// The package that Visual Studio loads; it registers the Melreza project flavor's factory.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [ProvideProjectFactory(typeof(MelrezaProjectFactory), "Melreza WebStore Extension", null, null, null, null)]
    [Guid("B070D20F-22C2-4F35-8221-C18E3BB736ED")]
    public sealed class MelrezaPackage : Package
    {
        protected override void Initialize()
        {
            base.Initialize();
            // Registration here lets Visual Studio create Melreza-flavored projects once the
            // package has loaded.
            this.RegisterProjectFactory(new MelrezaProjectFactory(this));
        }
    }
}
