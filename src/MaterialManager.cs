/*
 * Assigns material indices for exported geometry, either as plain colored materials or from Revit
 * appearance assets, and keeps the index of the last material in m_currentIndex for callers to
 * read. Initialize must run first: it registers the default line and default 3D materials, records
 * their indices, and sets up the visibility/graphics overrides manager and the override-key map.
 * Dispose releases the connected-asset cache and the overrides manager.
 */
namespace RVT2LMV
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Visual;
    using autodesk.cloudplatform.package;
    using autodesk.platform.assets;
    using ExtractorToolkitInterop;
    using log4net;
    using System;
    using System.Collections.Generic;

    public partial class MaterialManager : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MaterialManager));
        private VisibilityGraphicsOverridesManager m_vgOverridesManager;
        private IDictionary<int, int> m_vgKey2MatIndex;
        private int m_indexForDefaultLineMaterial;
        private int m_indexForDefault3DMaterial;
        private unsafe Package* m_package;
        private int m_currentIndex;
        private Dictionary<string, int> m_materialKeys;
        private int m_materialCount;
        private unsafe std.ee* m_pConnectedAssetCache;
        private bool m_isUsingSimpleMaterials;
        private string m_rootDir;

        /// <summary>
        /// Releases the connected property cache and then the native asset cache, nulling the
        /// pointer so a repeated call skips the native release. GC.KeepAlive keeps this object
        /// reachable until the native calls have finished.
        /// </summary>
        private unsafe void ReleaseResources()
        {
            this.releaseConnectedPropertyCache();
            if (this.m_pConnectedAssetCache != null)
            {
                Module1.yo(this.m_pConnectedAssetCache);
                Module1.delete(this.m_pConnectedAssetCache, 0x10L);
                this.m_pConnectedAssetCache = null;
            }
            (this.m_vgOverridesManager as IDisposable)?.Dispose();
            this.m_vgOverridesManager = null;
            GC.KeepAlive(this);
        }

        public void Initialize(Document dbdoc, View view)
        {
            // Populate the default index.
            ExtractorToolkitInterop.Color defColor = new ExtractorToolkitInterop.Color(0f, 1f, 0f, 1f);
            // m_currentIndex is read right after each AddSimpleMaterial call, so each default
            // index is whatever that call left in it. Green is the default for lines without a
            // material.
            AddSimpleMaterial(ElementId.InvalidElementId, defColor);
            m_indexForDefaultLineMaterial = m_currentIndex;

            ExtractorToolkitInterop.Color defColor3D = new ExtractorToolkitInterop.Color(0.4f, 0.4f, 0.4f, 1f);
            // The key one above the invalid id keeps the gray 3D default separate from the green
            // line default.
            AddSimpleMaterial(new ElementId(ElementId.InvalidElementId.IntegerValue + 1), defColor3D);

            m_indexForDefault3DMaterial = m_currentIndex;

            m_vgOverridesManager = new VisibilityGraphicsOverridesManager(dbdoc, view);

            m_vgOverridesManager.Setup();

            m_vgKey2MatIndex = new Dictionary<int, int>();
        }

        /// <summary>
        /// In simple mode, the node goes to the simple-material path along with its element.
        /// Otherwise an embedded material is added from its overridden appearance if it has one, or
        /// else from its base appearance.
        /// </summary>
        public void AddMaterial(Document doc, ElementId curElemId, MaterialNode node)
        {//From CSmSHelpers::exportMaterial
            if (m_isUsingSimpleMaterials)
            {
                AddSimpleMaterial(doc, curElemId, node.MaterialId, node);
            }
            else //!m_bMaterialAsSimpleMaterial
            {
                if (node.MaterialId != ElementId.InvalidElementId) // Embedded material.
                {
                    Asset asset;
                    if (node.HasOverriddenAppearance)
                    {
                        asset = node.GetAppearanceOverride();
                    }
                    else
                    {
                        asset = node.GetAppearance();
                    }
                    AddMaterial(node.MaterialId, asset);
                }
                else
                {
                    // Geometry without a material reuses the gray default instead of adding a new
                    // entry.
                    m_currentIndex = m_indexForDefault3DMaterial;
                }
            }
        }

        public void setIsUsingSimpleMaterials(bool flag)
        {
            m_isUsingSimpleMaterials = flag;
        }

        /// <summary>
        /// Clears only the material key lookup; indices, defaults and the overrides manager are
        /// kept.
        /// </summary>
        public void Dump()
        {
            m_materialKeys.Clear();
        }

        public int currentIndex
        {
            get
            {
                return m_currentIndex;
            }
        }

        public int defaultIndexForLineWithoutMaterial
        {
            get
            {
                return m_indexForDefaultLineMaterial;
            }
        }

        public int defaultColorIndexFor3D
        {
            get
            {
                return m_indexForDefault3DMaterial;
            }
        }

        /// <summary>
        /// Looks up the asset instance by the asset's name alone.
        /// </summary>
        private unsafe IAssetInstance* getConnectedAssetInstance(Asset asset)
        {
            return initAssetInstance(asset.Name);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }
    }
}
