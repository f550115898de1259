/*
 * Shared integer constants: Win32 show-window command values and the property-page status flags
 * for dirty and needs-validation.
 */
#region Using directives

#endregion

namespace Melreza.WebStore.Extensibility.Project.PropertyPages
{
	public static class Constants
	{
		#region Public constant fields

		public const int SW_SHOW = 5;
		public const int SW_SHOWNORMAL = 1;
		public const int SW_HIDE = 0;
		public const int PROPPAGESTATUS_DIRTY = 1;
		public const int PROPPAGESTATUS_VALIDATE = 2;

		#endregion
	}
}
