/*
 * Contract for reading and writing a control's value as a string; writing is asynchronous, and
 * UserEditComplete carries the control and value after an edit.
 */
#region Using directives

using System.Resources;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Melreza.WebStore.Extensions;
using System.Threading.Tasks;

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public interface IPropertyPageUI
	{
		#region Public members

		event UserEditCompleteHandler UserEditComplete;

		string GetControlValue(Control control);

		Task SetControlValue(Control control, string value);
		#endregion
	}
}
