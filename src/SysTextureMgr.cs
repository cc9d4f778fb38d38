using System;

using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Collections.Generic;

using log4net;

namespace RVT2LMV
{
    public class SysTextureMgr
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(SysTextureMgr));
        private static SysTextureMgr s_inst = null;

        private string _systemTexturePath;

        // additional folders in which custom textures are looked up
        IList<string> _customTexturePaths;
        string _rvtDir;

        public static SysTextureMgr Instance()
        {
            if (null == s_inst)
            {
                s_inst = new SysTextureMgr();
            }
            return s_inst;
        }

        /// <summary>
        /// Returns false when no system texture path was read from the registry. Only the file name
        /// part of the first '|'-separated field is used for the numbered folders, which are probed
        /// in the order 3, 2, 1, so a texture present in several is taken from the highest. These
        /// results are paths relative to the library root.
        /// </summary>
        public bool IsSystemTextureFile(string strValue, string libVersion, ref string textureFile)
        {
            System.Collections.Generic.IList<string> strList = null;

            string matName = null;
            try
            {
                if (string.IsNullOrEmpty(_systemTexturePath)) return false;
                strList = new List<string>(strValue.Split('|'));
                if (0 == strList.Count) return false;
                // Forward slashes are normalized before cutting, so "Mats/Brick.png|x" gives the
                // matName "Brick.png".
                strList[0] = strList[0].Replace('/', '\\');
                int lastIndexOfSlash = strList[0].LastIndexOf('\\');
                matName = strList[0].Substring(lastIndexOfSlash + 1);

                string texPath3 = _systemTexturePath + "3\\Mats\\" + matName;
                string texPath2 = _systemTexturePath + "2\\Mats\\" + matName;
                string texPath1 = _systemTexturePath + "1\\Mats\\" + matName;
                // Removes two trailing segments from the library path. With a trailing backslash,
                // C:\A\B\ becomes C:\A\B and then C:\A, and the fallback is built there under
                // libVersion from the whole strValue.
                string texPath = _systemTexturePath.Substring(0, _systemTexturePath.LastIndexOf('\\'));
                texPath = texPath.Substring(0, texPath.LastIndexOf('\\'));
                string texPath0 = texPath + "\\" + libVersion + "\\assetlibrary_base.fbm\\" + strValue;

                if (File.Exists(texPath3))
                {
                    textureFile = "3\\Mats\\" + matName;
                    return true;
                }
                else if (File.Exists(texPath2))
                {
                    textureFile = "2\\Mats\\" + matName;
                    return true;
                }
                else if (File.Exists(texPath1))
                {
                    textureFile = "1\\Mats\\" + matName;
                    return true;
                }
                else if (File.Exists(texPath0))
                {
                    // Unlike the numbered folders, this fallback returns an absolute path.
                    textureFile = texPath0;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to validate if it's a system texture file.", e);
                return false;
            }
        }

        /// <summary>
        /// Names containing '|' are rejected. Otherwise only the file name part is tried in each
        /// extra folder in list order, and the first hit wins.
        /// </summary>
        public bool FileExistsAtAdditionalPath(string originalFn, ref string outFn)
        {
            if (originalFn.Contains("|")) return false;
            int idx;
            string fileNToCheck;
            string justFn = System.IO.Path.GetFileName(originalFn);
            for (idx = 0; idx < _customTexturePaths.Count; ++idx)
            {
                fileNToCheck = _customTexturePaths[idx] + justFn;
                if (System.IO.File.Exists(fileNToCheck))
                {
                    outFn = "file://" + fileNToCheck;
                    return true;
                }
            }
            return false;
        }

        #region the following methods may be platform-dependent
        private string getTextureLibraryRegistryPath()
        {
            // A 64-bit process reads under the Wow6432Node branch, and a 32-bit one reads under
            // Software directly.
            string registryRootPath = Environment.Is64BitProcess ? @"Software\Wow6432Node" : "Software";
            return registryRootPath + @"\Autodesk\ADSKTextureLibrary";
        }

        private string getMaterialLibraryRegistryPath()
        {
            string registryRootPath = Environment.Is64BitProcess ? @"Software\Wow6432Node" : "Software";
            return registryRootPath + @"\Autodesk\ADSKAssetLibrary\2013";
        }

        private string getDefaultOrWow6432RegistryRootPath() 
        {
            return Environment.Is64BitProcess ? @"Software\Wow6432Node" : "Software";
        }

        private string getMaterialLibraryRegistryKey()
        {
            return "LibraryPaths";
        }

        private string getAdditionalRenderAppPaths()
        {
            return string.Empty;
        }
        #endregion

        static string MatLibRegKey = "LibraryPaths";

        private SysTextureMgr()
        {
            _rvtDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            
            // The library path is read from the LibraryPaths value of the subkey named 1. When
            // that key is missing, _systemTexturePath stays null and IsSystemTextureFile returns
            // false.
            string pathKey = getTextureLibraryRegistryPath() + "\\1";
            using RegistryKey materialKey = Registry.LocalMachine.OpenSubKey(pathKey);
            if (null != materialKey)
            {
                _systemTexturePath = materialKey.GetValue(getMaterialLibraryRegistryKey()) as string;
            }

            // With an empty string, Split yields one empty entry, Path.Combine returns the
            // executable's folder, and a backslash is appended, so the extra folder list holds
            // just that folder.
            string additionalTexturePath = string.Empty;
            if (string.IsNullOrEmpty(additionalTexturePath))
            {
                _customTexturePaths = new List<string>(additionalTexturePath.Split('|'));
                for (int ii = 0; ii < _customTexturePaths.Count; ++ii)
                {
                    _customTexturePaths[ii] = Path.Combine(_rvtDir, _customTexturePaths[ii]);
                    // A backslash is added only when the path ends in neither a backslash nor a
                    // forward slash, so file names can be appended directly.
                    if ((_customTexturePaths[ii].LastIndexOf('\\') != _customTexturePaths[ii].Length - 1)
                        && (_customTexturePaths[ii].LastIndexOf('/') != _customTexturePaths[ii].Length - 1))
                    {
                        _customTexturePaths[ii] = _customTexturePaths[ii] + "\\";
                    }
                }
            }
        }
    }
}
