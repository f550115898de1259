/*
 * Callback signature carrying the edited control and its final string value.
 */
#region Using directives


using System.Windows.Forms;

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public delegate void UserEditCompleteHandler(Control control, string value);
}
