#region Using directives

using System;
using System.Threading.Tasks;
using System.Windows.Forms;

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	/// <summary>
	/// A control that edits one property made of several values.
	/// </summary>
	public abstract class UCComplexProperty : UserControl
	{
		#region Public/protected members

		public event EventHandler ComplexPropertyChanged;

		/// <summary>
		/// Hooks the inner controls' changes; called once, before the first value is set.
		/// </summary>
		public abstract void InitializeControls();

		public abstract string GetPropertyValue();

		public abstract Task SetPropertyValue(string propertyValue);

		protected void OnComplexPropertyChanged()
		{
			if (this.ComplexPropertyChanged != null)
				this.ComplexPropertyChanged(this, EventArgs.Empty);
		}

		#endregion
	}
}
