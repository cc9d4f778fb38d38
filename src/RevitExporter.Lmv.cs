using System;
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public partial class RevitExporter
    {
        public virtual RenderNodeAction OnViewBegin(ViewNode node) { throw new NotImplementedException(); }
        public virtual RenderNodeAction OnLinkBegin(LinkNode node) { throw new NotImplementedException(); }
        public virtual void Finish() { throw new NotImplementedException(); }
        private void WriteInstanceGeometryIntoLMV(Element elem, InstanceGeometry geometry) { throw new NotImplementedException(); }
        private bool IsBoundingBoxIntersectWithSectionBox(BoundingBoxXYZ bbox) { throw new NotImplementedException(); }
        private void ReleaseNativeResources() { }
    }
}
