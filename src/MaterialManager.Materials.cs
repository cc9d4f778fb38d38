using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace RVT2LMV
{
    public partial class MaterialManager
    {
        public void AddSimpleMaterial(ElementId id, ExtractorToolkitInterop.Color color) { throw new NotImplementedException(); }
        void AddSimpleMaterial(Document doc, ElementId elemId, ElementId materialId, MaterialNode node) { throw new NotImplementedException(); }
        void AddMaterial(ElementId materialId, Asset asset) { throw new NotImplementedException(); }
        unsafe autodesk.platform.assets.IAssetInstance* initAssetInstance(string name) { throw new NotImplementedException(); }
        void releaseConnectedPropertyCache() { }
    }

    public class VisibilityGraphicsOverridesManager
    {
        public VisibilityGraphicsOverridesManager(Document doc, View view) { throw new NotImplementedException(); }
        public void Setup() { throw new NotImplementedException(); }
    }
}
