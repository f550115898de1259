/*
 * Property store contract: initialized from an object array, it reads and persists named string
 * values and exposes StoreChanged.
 */
#region Using directives

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public interface IPropertyStore
	{
		#region Public members

		event StoreChangedDelegate StoreChanged;

		void Dispose();

		void Initialize(object[] dataObject);

		void Persist(string propertyName, string propertyValue);

		string PropertyValue(string propertyName);
		#endregion
	}
}
