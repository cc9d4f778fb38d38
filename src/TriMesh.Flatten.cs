using RVT = Autodesk.Revit.DB;
using ExtractorToolkitInterop;

namespace RVT2LMV
{
    public partial class TriMesh
    {
        /// <summary>
        /// Appends one node to the flat lists with one normal per vertex. Facets are shifted by the
        /// vertices already there. Per-facet normals give each facet three vertices of its own.
        /// </summary>
        void AddMeshInformation(TriMeshNode node)
        {
            int shift = vertices.Count;
            if (node.distributionOfNormals == RVT.DistributionOfNormals.OnEachFacet)
            {
                for (int i = 0; i < node.facets.Count; i++)
                {
                    RVT.PolymeshFacet facet = node.facets[i];
                    foreach (int index in new[] { facet.V1, facet.V2, facet.V3 })
                    {
                        vertices.Add(ToDouble3(node.points[index]));
                        normals.Add(ToDouble3(node.normals[i]));
                        if (index < node.uvs.Count)
                            uvs.Add(new UV(node.uvs[index].U, node.uvs[index].V));
                    }
                    facets.Add(new Int3(shift + 3 * i, shift + 3 * i + 1, shift + 3 * i + 2));
                }
                return;
            }

            for (int i = 0; i < node.points.Count; i++)
            {
                vertices.Add(ToDouble3(node.points[i]));
                // One normal per face is repeated for every vertex.
                normals.Add(ToDouble3(node.normals[node.distributionOfNormals == RVT.DistributionOfNormals.OnePerFace ? 0 : i]));
            }
            foreach (RVT.UV uv in node.uvs)
                uvs.Add(new UV(uv.U, uv.V));
            foreach (RVT.PolymeshFacet facet in node.facets)
                facets.Add(new Int3(shift + facet.V1, shift + facet.V2, shift + facet.V3));
        }

        internal static Double3 ToDouble3(RVT.XYZ point)
        {
            return new Double3(point.X, point.Y, point.Z);
        }
    }
}
