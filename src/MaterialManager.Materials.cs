using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using autodesk.cloudplatform.package;
using autodesk.platform.assets;

namespace RVT2LMV
{
    public partial class MaterialManager
    {
        public unsafe MaterialManager(Package* package, string rootDir)
        {
            m_package = package;
            m_rootDir = rootDir;
            m_materialKeys = new Dictionary<string, int>();
            m_pConnectedAssetCache = std.ee.Create();
        }

        /// <summary>
        /// A material of one colour, keyed by the element id (a category's, or a default's).
        /// </summary>
        public void AddSimpleMaterial(ElementId id, ExtractorToolkitInterop.Color color)
        {
            AddSimpleMaterial(id.IntegerValue.ToString(), color);
        }

        /// <summary>
        /// The node's colour and transparency with the view's overrides for the element merged
        /// over them.
        /// </summary>
        void AddSimpleMaterial(Document doc, ElementId elemId, ElementId materialId, MaterialNode node)
        {
            var settings = new ColorSettings(node.Color, (byte)Math.Round(node.Transparency * 100));
            ColorSettings overrides = m_vgOverridesManager?.GetColorSettings(doc, elemId);
            if (!(overrides is null))
                settings.Merge(overrides);
            Color color = settings.GetColor();
            AddSimpleMaterial(materialId.IntegerValue + "_" + settings,
                new ExtractorToolkitInterop.Color(color.Red / 255f, color.Green / 255f, color.Blue / 255f, 1f - settings.GetTransparency() / 100f));
        }

        /// <summary>
        /// One package material per distinct key; m_currentIndex is set to its index.
        /// </summary>
        private unsafe void AddSimpleMaterial(string key, ExtractorToolkitInterop.Color color)
        {
            if (!m_materialKeys.TryGetValue(key, out m_currentIndex))
            {
                m_currentIndex = Package.AddSimpleMaterial(m_package, key, color);
                m_materialKeys[key] = m_currentIndex;
            }
        }

        /// <summary>
        /// The asset property holding a bitmap's texture path.
        /// </summary>
        private const string BitmapProperty = "unifiedbitmap_Bitmap";

        /// <summary>
        /// The appearance asset becomes an asset instance in the package, once per material and
        /// asset; m_currentIndex is set to it. Without an asset the default material is used.
        /// </summary>
        unsafe void AddMaterial(ElementId materialId, Asset asset)
        {
            if (asset == null)
            {
                m_currentIndex = m_indexForDefault3DMaterial;
                return;
            }
            string key = materialId.IntegerValue + "_" + asset.Name;
            if (m_materialKeys.TryGetValue(key, out m_currentIndex))
                return;
            IAssetInstance* instance = initAssetInstance(asset.Name);
            SetAssetProperties(instance, asset);
            m_currentIndex = Package.AddAssetMaterial(m_package, asset.Name, instance);
            m_materialKeys[key] = m_currentIndex;
            IAssetInstance.Release(instance);
        }

        /// <summary>
        /// Copies the asset's properties, texture paths resolved, and connects its connected
        /// assets, each made once and cached.
        /// </summary>
        private unsafe void SetAssetProperties(IAssetInstance* instance, Asset asset)
        {
            foreach (var property in asset.Properties)
                IAssetInstance.SetProperty(instance, property.Key, property.Key == BitmapProperty ? ResolveTexturePath((string)property.Value) : property.Value);
            var cache = std.ee.Items(m_pConnectedAssetCache);
            foreach (var connected in asset.ConnectedAssets)
            {
                string key = connected.Value.Name + "|" + string.Join("|", connected.Value.Properties.Values);
                IntPtr cached;
                if (!cache.TryGetValue(key, out cached))
                {
                    IAssetInstance* connectedInstance = getConnectedAssetInstance(connected.Value);
                    SetAssetProperties(connectedInstance, connected.Value);
                    cache[key] = cached = (IntPtr)connectedInstance;
                }
                IAssetInstance.Connect(instance, connected.Key, (IAssetInstance*)cached);
            }
        }

        /// <summary>
        /// A system library texture first, then a file at an additional path, else the path as
        /// given.
        /// </summary>
        private static string ResolveTexturePath(string path)
        {
            string file = null;
            SysTextureMgr textures = SysTextureMgr.Instance();
            if (textures.IsSystemTextureFile(path, MaterialLibraryManager.LibraryVersion, ref file) || textures.FileExistsAtAdditionalPath(path, ref file))
                return file;
            return path;
        }

        unsafe IAssetInstance* initAssetInstance(string name)
        {
            return IAssetInstance.Create(name);
        }

        /// <summary>
        /// Releases the cached connected asset instances.
        /// </summary>
        unsafe void releaseConnectedPropertyCache()
        {
            if (m_pConnectedAssetCache == null)
                return;
            var cache = std.ee.Items(m_pConnectedAssetCache);
            foreach (IntPtr instance in cache.Values)
                IAssetInstance.Release((IAssetInstance*)instance);
            cache.Clear();
        }
    }
}
