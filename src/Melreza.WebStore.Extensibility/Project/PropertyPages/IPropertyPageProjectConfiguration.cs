/*
 * COM-visible, IDispatch-only interface exposing configuration properties through a string indexer
 * keyed by property name; the fixed GUID is its COM identity.
 */
#region Using directives

using System;
using System.Resources;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Melreza.WebStore.Extensions;
using Microsoft.VisualStudio;

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	[ComVisible(true)]
	[Guid("B02AB98F-F7BF-458E-8D0C-C4D2760E40EE")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IPropertyPageProjectConfiguration
	{
		#region Public members

		string this[string propertyName] { get; set; }
		#endregion
	}
}
