using autodesk.platform.assets;

namespace RVT2LMV
{
    public partial class MaterialLibraryManager
    {
        /// <summary>
        /// The version whose configuration file names the system material library.
        /// </summary>
        internal const string LibraryVersion = "2023";

        /// <summary>
        /// Opens the material library, over the system library folder when one is given.
        /// </summary>
        public unsafe void Initialize(string systemLibraryFolderPath)
        {
            string configFolder = PrepareProteinMaterialLibraryOverrideConfigFolder(systemLibraryFolderPath);
            m_libMgr = IAssetLibraryManager.Create(configFolder, LibraryVersion);
            m_assetLib = IAssetLibraryManager.OpenLibrary(m_libMgr);
        }

        /// <summary>
        /// Releases what Initialize opened; safe to call twice.
        /// </summary>
        unsafe void Finish()
        {
            if (m_assetLib != null)
                IAssetLibrary.Release(m_assetLib);
            m_assetLib = null;
            if (m_libMgr != null)
                IAssetLibraryManager.Release(m_libMgr);
            m_libMgr = null;
        }
    }
}
