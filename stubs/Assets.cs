// Stand-in for the outside native material-asset library (autodesk.platform.assets): a library
// manager set up over a configuration folder (it reads the folder's files), the library it opens,
// and asset instances with a name, properties and connected instances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace autodesk.platform.assets
{
    public class AssetInstanceData
    {
        public string Name;
        public string Library;
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public Dictionary<string, AssetInstanceData> Connected = new Dictionary<string, AssetInstanceData>();
    }

    public class AssetLibraryData
    {
        public string LibraryPath;
    }

    public unsafe struct IAssetLibraryManager
    {
        public IntPtr Handle;

        /// <summary>A manager over a configuration folder, whose file named by the version says
        /// "LibraryPaths = …". A null folder gives the empty default.</summary>
        public static IAssetLibraryManager* Create(string configFolder, string version)
        {
            string path = configFolder == null ? null : Path.Combine(configFolder, version);
            string library = path != null && File.Exists(path) ? File.ReadAllText(path).Split(new[] { '=' }, 2).Last().Trim() : null;
            return NativeHandle.Alloc<IAssetLibraryManager>(new AssetLibraryData { LibraryPath = library });
        }

        /// <summary>Opens the manager's library; it becomes the one new asset instances belong to.</summary>
        public static IAssetLibrary* OpenLibrary(IAssetLibraryManager* manager)
        {
            IAssetLibrary.Current = NativeHandle.Alloc<IAssetLibrary>(NativeHandle.Get<AssetLibraryData>(manager));
            return IAssetLibrary.Current;
        }

        public static void Release(IAssetLibraryManager* manager) => NativeHandle.Free(manager);
    }

    public unsafe struct IAssetLibrary
    {
        public IntPtr Handle;
        public static IAssetLibrary* Current;

        public static void Release(IAssetLibrary* library)
        {
            if (Current == library)
                Current = null;
            NativeHandle.Free(library);
        }
    }

    public unsafe struct IAssetInstance
    {
        public IntPtr Handle;

        public static AssetInstanceData Data(IAssetInstance* instance) => NativeHandle.Get<AssetInstanceData>(instance);

        /// <summary>A new instance in the open library, if any.</summary>
        public static IAssetInstance* Create(string name) =>
            NativeHandle.Alloc<IAssetInstance>(new AssetInstanceData
            {
                Name = name,
                Library = IAssetLibrary.Current == null ? null : NativeHandle.Get<AssetLibraryData>(IAssetLibrary.Current).LibraryPath,
            });

        public static void SetProperty(IAssetInstance* instance, string name, object value) => Data(instance).Properties[name] = value;
        public static void Connect(IAssetInstance* instance, string property, IAssetInstance* connected) => Data(instance).Connected[property] = Data(connected);
        public static void Release(IAssetInstance* instance) => NativeHandle.Free(instance);
    }
}
