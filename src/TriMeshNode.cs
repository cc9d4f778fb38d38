/*
 * Holds one Revit polymesh's points, facets, UVs, normals and normal distribution; the constructor
 * stores the lists it is given as they are.
 */
using System.Collections.Generic;
using RVT = Autodesk.Revit.DB;

namespace RVT2LMV
{
    public class TriMeshNode
    {
        
        public IList<RVT.XYZ> points;

        public IList<RVT.PolymeshFacet> facets;

        public IList<RVT.UV> uvs;

        public IList<RVT.XYZ> normals;

        /// <summary>
        /// Tells whether the normals belong to each point, to each facet or to the whole face, so
        /// the number of normals depends on it.
        /// </summary>
        public RVT.DistributionOfNormals distributionOfNormals;
        
        public TriMeshNode(IList<RVT.XYZ> points,
                           IList<RVT.PolymeshFacet> facets,
                           IList<RVT.UV> uvs,
                           IList<RVT.XYZ> normals,
                           RVT.DistributionOfNormals distributionOfNormals)
        {
            this.points = points;
            this.facets = facets;
            this.uvs = uvs;
            this.normals = normals;
            this.distributionOfNormals = distributionOfNormals;
        }
    }
}
