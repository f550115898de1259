/*
 * Parameterless callback signature for notifications that a property store changed.
 */
#region Using directives

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public delegate void StoreChangedDelegate();
}
