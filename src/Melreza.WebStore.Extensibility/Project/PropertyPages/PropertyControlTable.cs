/*
 * Keeps property–control pairs in insertion order and looks them up in either direction by linear
 * search. A lookup for a name or control that was never added throws, and with duplicates the
 * first pair added wins.
 */
#region Using directives

using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public class PropertyControlTable
	{
		#region Private fields

		private readonly List<KeyValuePair<string, Control>> _entries = new List<KeyValuePair<string, Control>>();

		#endregion

		#region Public members

		public void Add(string propertyName, Control control)
		{
			this._entries.Add(new KeyValuePair<string, Control>(propertyName, control));
		}

		/// <summary>
		/// The property names, in the order they were added.
		/// </summary>
		public IEnumerable<string> GetPropertyNames()
		{
			// The query is lazy, so calling Add while the result is being enumerated throws.
			return this._entries.Select(entry => entry.Key);
		}

		public Control GetControlFromPropertyName(string propertyName)
		{
			return this._entries.First(entry => entry.Key == propertyName).Value;
		}

		public string GetPropertyNameFromControl(Control control)
		{
			return this._entries.First(entry => entry.Value == control).Key;
		}

		#endregion
	}
}
