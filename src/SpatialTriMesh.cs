/*
 * Holds a triangle mesh as vertex points and index triples. DismissMeshInformation swaps in new
 * empty lists, so lists handed out earlier keep their contents. IsValid needs at least three
 * vertices and one facet.
 */
using System.Collections.Generic;
using RVT = Autodesk.Revit.DB;

using ExtractorToolkitInterop;

namespace RVT2LMV
{
    public class SpatialTriMesh
    {
        public IList<RVT.XYZ> vertices;
        public IList<ExtractorToolkitInterop.Int3> facets;

        public SpatialTriMesh()
        {
            vertices = new List<RVT.XYZ>();
            facets = new List<ExtractorToolkitInterop.Int3>();
        }

        public void DismissMeshInformation()
        {
            vertices = new List<RVT.XYZ>();
            facets = new List<ExtractorToolkitInterop.Int3>();
        }

        public bool IsValid()
        {
            if (vertices != null && this.facets != null && vertices.Count > 2 && this.facets.Count > 0)
                return true;
            else
                return false;
        }
    }
}
