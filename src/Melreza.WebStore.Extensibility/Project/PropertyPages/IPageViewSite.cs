/*
 * Lets a page view report a property's new value and read current values by name.
 */
#region Using directives

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public interface IPageViewSite
	{
		#region Public members

		void PropertyChanged(string propertyName, string propertyValue);

		string GetValueForProperty(string propertyName);

		#endregion
	}
}
