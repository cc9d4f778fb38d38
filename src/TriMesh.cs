/*
 * Collects Revit polymesh pieces as TriMeshNode entries and merges them into flat vertex, normal,
 * UV and facet lists on demand. AppendMesh stores a node and throws away any merged lists. The
 * first getter call after that rebuilds the lists by running AddMeshInformation on each node in
 * order, and the result is kept until the next append.
 */
using System.Collections.Generic;
using RVT = Autodesk.Revit.DB;


namespace RVT2LMV
{
    public partial class TriMesh
    {
        private IList<ExtractorToolkitInterop.Double3> vertices;
        private IList<ExtractorToolkitInterop.Double3> normals;

        private IList<ExtractorToolkitInterop.UV> uvs;
        private IList<ExtractorToolkitInterop.Int3> facets;

        private List<TriMeshNode> triMeshNodes;

        /// <summary>
        /// True while the flat lists already hold every node; the getters merge the nodes only when
        /// it is false.
        /// </summary>
        private bool meshInformationRead;

        public TriMesh()
        {
            vertices = new List<ExtractorToolkitInterop.Double3>();
            normals = new List<ExtractorToolkitInterop.Double3>();

            uvs = new List<ExtractorToolkitInterop.UV>();
            facets = new List<ExtractorToolkitInterop.Int3>();
            triMeshNodes = new List<TriMeshNode>();
            meshInformationRead = false;
        }

        /// <summary>
        /// True when any node has at least one facet; vertices are not checked, and a mesh with no
        /// nodes is invalid.
        /// </summary>
        public bool IsValid()
        {
            foreach(TriMeshNode node in triMeshNodes)
            {
                if (node.facets.Count > 0)
                {
                    return true;
                }
            }


            return false;
        }

        public void AppendMesh(RVT.PolymeshTopology node)
        {
            triMeshNodes.Add(new TriMeshNode(node.GetPoints(),
                                             node.GetFacets(),
                                             node.GetUVs(),
                                             node.GetNormals(),
                                             node.DistributionOfNormals));
            // Dropping the merged lists makes the next getter call include the node just added.
            DismissMeshInformation();
        }

        public void DismissMeshInformation()
        {
            // New list objects are created instead of clearing the old ones, so lists returned
            // earlier keep their contents.
            vertices = new List<ExtractorToolkitInterop.Double3>();
            normals = new List<ExtractorToolkitInterop.Double3>();

            uvs = new List<ExtractorToolkitInterop.UV>();
            facets = new List<ExtractorToolkitInterop.Int3>();
            meshInformationRead = false;
        }

        public IList<ExtractorToolkitInterop.Double3> GetVertices()
        {
            ReadMeshInformation();

            return vertices;
        }

        public IList<ExtractorToolkitInterop.Double3> GetNormals()
        {
            ReadMeshInformation();

            return normals;
        }

        public IList<ExtractorToolkitInterop.UV> GetUvs()
        {
            ReadMeshInformation();

            return uvs;
        }

        public IList<ExtractorToolkitInterop.Int3> GetFacets()
        {
            ReadMeshInformation();

            return facets;
        }


        /// <summary>
        /// Nodes are merged in the order they were appended, and the flag is set only after all of
        /// them are added.
        /// </summary>
        void ReadMeshInformation()
        {
            if (!meshInformationRead)
            {
                foreach (TriMeshNode node in triMeshNodes)
                {
                    AddMeshInformation(node);
                }
                meshInformationRead = true;
            }
        }
    }
}
