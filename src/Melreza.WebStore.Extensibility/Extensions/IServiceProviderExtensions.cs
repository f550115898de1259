#region Using directives

using System;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Project;

#endregion

namespace Melreza.WebStore.Extensibility.Extensions
{
	/// <summary>
	/// Extensions that resolve a service by GUID through the OLE IServiceProvider and hand it back
	/// as a managed object.
	/// </summary>
	static internal class IServiceProviderExtensions
	{
		#region Public/internal static methods

		/// <summary>
		/// Gets the service object of the specified type.
		/// http://msdn.microsoft.com/library/bb166038.aspx
		/// </summary>
		/// <param name="serviceProvider">The service provider.</param>
		public static object GetService(this Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider, Type serviceType)
		{
			object service = null;
			IntPtr pointer = IntPtr.Zero;
			var serviceGuid = serviceType.GUID;
			// Null is returned when QueryService fails or yields a null pointer, so callers must
			// check the result.
			if (ErrorHandler.Succeeded(serviceProvider.QueryService(
				ref serviceGuid, ref NativeMethods.IID_IUnknown, out pointer)) &&
				pointer != IntPtr.Zero)
			{
				try
				{
					service = Marshal.GetObjectForIUnknown(pointer);
				}
				finally
				{
					// QueryService hands back an added reference; releasing it here balances that,
					// while the runtime callable wrapper holds its own.
					Marshal.Release(pointer);
				}

			}
			return service;
		}

		/// <summary>
		/// Gets the service object of the specified type.
		/// http://msdn.microsoft.com/library/bb166038.aspx
		/// </summary>
		/// <typeparam name="TService">The type of the service.</typeparam>
		/// <param name="serviceProvider">The service provider.</param>
		public static TService GetService<TService>(this Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider)
			where TService : class
		{
			// A service of the wrong type throws InvalidCastException here; a missing service
			// passes through as null.
			return (TService)serviceProvider.GetService(typeof(TService));
		}

		#endregion
	}
}
