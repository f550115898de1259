using System;

namespace Melreza.WebStore.Extensibility.Common
{
    /// <summary>
    /// GUIDs that the flavor compares with.
    /// </summary>
    public static class GuidList
    {
        /// <summary>
        /// The flavor's project type: the GUID of MelrezaProjectFactory.
        /// </summary>
        public static readonly Guid guidMelreza_ProjectFactory = typeof(MelrezaProjectFactory).GUID;

        /// <summary>
        /// Visual Studio's Build Events property page.
        /// </summary>
        public static readonly Guid guid_BuildEventsPropertyPage = new Guid("1E78F8DB-6C07-4D61-A18F-7514010ABD56");
    }
}
