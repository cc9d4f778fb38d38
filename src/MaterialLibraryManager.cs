/*
 * Manages native asset library handles. When an override material library folder is supplied, it
 * also writes a temporary configuration folder that points the asset system at that library's
 * texture folder and library file. The folder lives under the system temp path and is recreated on
 * each preparation. Dispose calls Finish and then deletes the folder.
 */
using System;
using System.IO;
using autodesk.cloudplatform.package;
using autodesk.platform.assets;

using log4net;

namespace RVT2LMV
{
    public partial class MaterialLibraryManager : IDisposable
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(MaterialLibraryManager));
        unsafe IAssetLibraryManager* m_libMgr;
        unsafe IAssetLibrary* m_assetLib;
        /// <summary>
        /// Set only once a config folder has been created, so Dispose deletes nothing when no
        /// override path was prepared.
        /// </summary>
        string m_overrideConfigFolder;

        public unsafe MaterialLibraryManager()
        {
            m_libMgr = null;
            m_assetLib = null;
            m_overrideConfigFolder = null;
        }

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        virtual protected void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                Finish();
                // The folder is deleted recursively, and only if it still exists.
                if (m_overrideConfigFolder != null && Directory.Exists(m_overrideConfigFolder))
                {
                    Directory.Delete(m_overrideConfigFolder, true);
                }
            }
        }
        #endregion

        #region Private Helper
        /// <summary>
        /// Returns the temp folder path, or null when the given library folder is empty or does not
        /// exist. Any existing folder of the same name is deleted first, so files from an earlier
        /// run do not remain.
        /// </summary>
        private string PrepareProteinMaterialLibraryOverrideConfigFolder(string systemLibraryFolderPath)
        {
            if (!string.IsNullOrEmpty(systemLibraryFolderPath) && Directory.Exists(systemLibraryFolderPath))
            {
                Log.InfoFormat("Override material library path: {0}", systemLibraryFolderPath);
                string tmpConfigFolderPath = Path.Combine(Path.GetTempPath(), "revit_extractor_protein_override");
                if (Directory.Exists(tmpConfigFolderPath))
                {
                    Directory.Delete(tmpConfigFolderPath, true);
                }
                Directory.CreateDirectory(tmpConfigFolderPath);
                m_overrideConfigFolder = tmpConfigFolderPath;
                
                // Create files 1 to 3
                string content = string.Format(@"TexturePath = {0}", Path.Combine(systemLibraryFolderPath, "assetlibrary_base.fbm"));
                // Writes files named 1, 2 and 3, each holding the same TexturePath line pointing
                // at assetlibrary_base.fbm inside the library folder.
                for (int ii = 1; ii < 4; ++ii)
                {
                    string ppathStr = string.Format(@"{0}", ii);
                    ppathStr = Path.Combine(tmpConfigFolderPath, ppathStr);
                    // Each writer is closed right after writing, so the file is flushed before the
                    // next one is created.
                    StreamWriter sw = new System.IO.StreamWriter(ppathStr);
                    sw.Write(content);
                    sw.Close();
                }

                // Create <app-id>
                content = string.Format(@"LibraryPaths = {0}", Path.Combine(systemLibraryFolderPath, "assetlibrary_base.adsklib"));
                // The library entry goes into a file named after LibraryVersion, holding a
                // LibraryPaths line for assetlibrary_base.adsklib.
                string pathStr = LibraryVersion;
                pathStr = Path.Combine(tmpConfigFolderPath, pathStr);
                StreamWriter sw1 = new System.IO.StreamWriter(pathStr);
                sw1.Write(content);
                sw1.Close();
                Log.InfoFormat("Prepared configuration files for override material library path in folder: {0}", tmpConfigFolderPath);

                return tmpConfigFolderPath;
            }
            Log.InfoFormat("Empty or non-exist override material library path: {0}", systemLibraryFolderPath);
            return null;
        }
        #endregion
    }

}
