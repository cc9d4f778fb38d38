using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace RVT2LMV
{
    public partial class MaterialManager
    {
        public unsafe MaterialManager(autodesk.cloudplatform.package.Package* package, string rootDir)
        {
            m_package = package;
            m_rootDir = rootDir;
            m_materialKeys = new Dictionary<string, int>();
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
            ColorSettings overrides = m_vgOverridesManager?.GetColorSettings(elemId);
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
                m_currentIndex = autodesk.cloudplatform.package.Package.AddSimpleMaterial(m_package, key, color);
                m_materialKeys[key] = m_currentIndex;
            }
        }
        void AddMaterial(ElementId materialId, Asset asset) { throw new NotImplementedException(); }
        unsafe autodesk.platform.assets.IAssetInstance* initAssetInstance(string name) { throw new NotImplementedException(); }
        void releaseConnectedPropertyCache() { }
    }
}
