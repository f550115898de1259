/*
 * Binds each property of a PropertyControlTable to its control. Initialize hooks every control's
 * change event and then fills all controls from the site's values through RefreshPropertyValues.
 * Each later change by the user is read back as a string and passed to UserEditComplete and to the
 * site's PropertyChanged. Controls are read and written by type: a check box as a bool, a
 * UCComplexProperty through its own value methods, and any other control through Text.
 */
#region Using directives

using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio;

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	/// <summary>
	/// The view of a property page: shows the properties of its PropertyControlTable and tells its site of each edit.
	/// </summary>
	public abstract class PageView : UserControl, IPageView, IPropertyPageUI
	{
		#region Private fields

		private readonly IPageViewSite _pageViewSite;

		/// <summary>
		/// Number of refreshes in progress. It is a count rather than a flag so that a second
		/// refresh, started while another is awaiting, does not end the guard early.
		/// </summary>
		private int _refreshCount;

		#endregion

		#region Public/protected members

		protected PageView(IPageViewSite pageViewSite)
		{
			this._pageViewSite = pageViewSite;
		}

		public event UserEditCompleteHandler UserEditComplete;

		protected abstract PropertyControlTable PropertyControlTable { get; }

		public Size ViewSize
		{
			get { return this.Size; }
		}

		public async Task Initialize(Control parentControl, Rectangle rectangle)
		{
			this.Parent = parentControl;
			this.Bounds = rectangle;
			// Must run before RefreshPropertyValues, because UCComplexProperty expects
			// InitializeControls to be called before its first value is set.
			foreach (string propertyName in this.PropertyControlTable.GetPropertyNames())
				this.InitializeControl(this.PropertyControlTable.GetControlFromPropertyName(propertyName));
			await this.RefreshPropertyValues();
		}

		public void MoveView(Rectangle rectangle)
		{
			this.Bounds = rectangle;
		}

		public void ShowView()
		{
			this.Show();
		}

		public void HideView()
		{
			this.Hide();
		}

		public int ProcessAccelerator(ref Message message)
		{
			return this.PreProcessMessage(ref message) ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		/// <summary>
		/// Fills every control from the site; these fills are not edits.
		/// </summary>
		public async Task RefreshPropertyValues()
		{
			this._refreshCount++;
			try
			{
				foreach (string propertyName in this.PropertyControlTable.GetPropertyNames())
					await this.SetControlValue(this.PropertyControlTable.GetControlFromPropertyName(propertyName), this._pageViewSite.GetValueForProperty(propertyName));
			}
			finally
			{
				this._refreshCount--;
			}
		}

		public virtual string GetControlValue(Control control)
		{
			if (control is CheckBox)
				return ((CheckBox)control).Checked.ToString();
			if (control is UCComplexProperty)
				return ((UCComplexProperty)control).GetPropertyValue();
			return control.Text;
		}

		public virtual async Task SetControlValue(Control control, string value)
		{
			bool isChecked;
			// A value that bool.TryParse rejects, null included, leaves the box unchecked: "yes"
			// gives false, while " TRUE " gives true.
			if (control is CheckBox)
				((CheckBox)control).Checked = bool.TryParse(value, out isChecked) && isChecked;
			else if (control is UCComplexProperty)
				await ((UCComplexProperty)control).SetPropertyValue(value);
			else
				control.Text = value;
		}

		/// <summary>
		/// Hooks the control's change so that a user's edit reaches the site.
		/// </summary>
		protected virtual void InitializeControl(Control control)
		{
			if (control is TextBox)
			{
				TextBox textBox = (TextBox)control;
				textBox.TextChanged += (sender, e) =>
				{
					// Modified is set by user input, not by assigning Text, so a text change made
					// in code is dropped here even outside a refresh.
					if (textBox.Modified)
						this.OnPropertyControlChanged(textBox);
				};
			}
			else if (control is CheckBox)
				((CheckBox)control).CheckedChanged += (sender, e) => this.OnPropertyControlChanged(control);
			else if (control is UCComplexProperty)
			{
				((UCComplexProperty)control).InitializeControls();
				((UCComplexProperty)control).ComplexPropertyChanged += (sender, e) => this.OnPropertyControlChanged(control);
			}
		}

		protected void OnPropertyControlChanged(Control control)
		{
			// Changes raised while a refresh writes values come from the view itself, not the
			// user, so they are not reported.
			if (this._refreshCount > 0)
				return;
			string value = this.GetControlValue(control);
			if (this.UserEditComplete != null)
				this.UserEditComplete(control, value);
			// The name lookup throws if the control was never added to the table.
			this._pageViewSite.PropertyChanged(this.PropertyControlTable.GetPropertyNameFromControl(control), value);
		}

		#endregion
	}
}
