/*
 * Contract for a disposable page view inside a parent control: initialized asynchronously with
 * bounds, then shown, hidden, moved, refreshed and given accelerator keystrokes.
 */
#region Using directives

using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public interface IPageView : IDisposable
	{
		#region Public members

		void HideView();

		Task Initialize(Control parentControl, Rectangle rectangle);

		void MoveView(Rectangle rectangle);

		int ProcessAccelerator(ref Message message);

		Task RefreshPropertyValues();

		void ShowView();

		Size ViewSize { get; }
		#endregion
	}
}
