/*
 * Collects the tessellated output of one exported element instance: triangle meshes and polyline
 * point lists grouped by material index, an optional spatial-element mesh, a transform, and a tree
 * of sub-instances. Each object takes a fresh id from InstanceCounter when it is constructed.
 * AppendMesh and AddCurvePntsList fill the per-material maps. AddSpatialElement tessellates
 * spatial element solids into one shared vertex and facet list. The static IsValid decides whether
 * an instance or any of its descendants carries usable geometry. Dispose clears the maps, resets
 * the ids to invalid and detaches the parent link.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using ExtractorToolkitInterop;

namespace RVT2LMV
{
    public class InstanceGeometry : IDisposable
    {
        /// <summary>
        /// A sequential id from InstanceCounter, separate from the Revit element id held in
        /// m_elementId.
        /// </summary>
        uint m_instanceId;
        int m_elementId;
        int m_symbolId;
        string m_uniqueId;
        string m_symUniqueId;
        Autodesk.Revit.DB.Transform m_transform;
        IDictionary<uint, TriMesh> m_geometry; // materialId, triMesh
        IDictionary<uint, IList<IList<XYZ>>> m_curvePntsList;

        InstanceGeometry m_parentGeometry;  // For subinstance
        IList<InstanceGeometry> m_subGeometries;

        SpatialTriMesh m_SpatialMesh;

        public InstanceGeometry(int elementId)
        {
            m_elementId = elementId;
            // Starts as the invalid element id's integer value until a caller assigns a symbol.
            m_symbolId = Autodesk.Revit.DB.ElementId.InvalidElementId.IntegerValue;
            m_transform = null;
            m_parentGeometry = null;
            m_instanceId = InstanceCounter.Instance().Up();
            m_geometry = new Dictionary<uint, TriMesh>();
            m_curvePntsList = new Dictionary<uint, IList<IList<XYZ>>>();
            m_subGeometries = new List<InstanceGeometry>();
        }

        public uint InstanceId
        {
            get { return m_instanceId; }
        }

        public int ElementId
        {
            get { return m_elementId; }
            set { m_elementId = value; }
        }

        public int SymbolId
        {
            get { return m_symbolId; }
            set { m_symbolId = value; }
        }

        public string UniqueId
        {
            get { return m_uniqueId; }
            // Hyphens are stripped, so "a-b-c" is stored as "abc". A null value throws
            // NullReferenceException here.
            set { m_uniqueId = value.Replace("-", ""); }
        }

        public string SymbolUniqueId
        {
            get { return m_symUniqueId; }
            set { m_symUniqueId = value.Replace("-", ""); }
        }

        public Autodesk.Revit.DB.Transform Transform
        {
            get { return m_transform; }
            set { m_transform = value; }
        }

        public InstanceGeometry Parent
        {
            get { return m_parentGeometry; }
            set { m_parentGeometry = value; }
        }

        public int SubInstanceCount
        {
            get { return m_subGeometries.Count; }
        }

        public IDictionary<uint, TriMesh> Geometry
        {
            get { return m_geometry; }
            set { m_geometry = value; }
        }

        public IDictionary<uint, IList<IList<XYZ>>> CurvesList
        {
            get { return m_curvePntsList; }
            set { m_curvePntsList = value; }
        }

        public IList<InstanceGeometry> SubInstances
        {
            get { return m_subGeometries; }
        }

        public SpatialTriMesh SpatialMesh
        {
            get { return m_SpatialMesh; }
        }

        /// <summary>
        /// Meshes with the same material index are merged into one TriMesh, so repeated calls for
        /// index 3 all append to the entry for key 3. The int index is cast to uint, so a negative
        /// index becomes a large key.
        /// </summary>
        public void AppendMesh(int materialIndex, PolymeshTopology node)
        {
            if (m_geometry.ContainsKey((uint)materialIndex))
            {
                m_geometry[(uint)materialIndex].AppendMesh(node);
            }
            else
            {
                TriMesh tmpMesh = new TriMesh();
                tmpMesh.AppendMesh(node);
                m_geometry.Add((uint)materialIndex, tmpMesh);
            }
        }

        /// <summary>
        /// The sub-instance's ElementId must equal its position in the list: the first one added
        /// needs 0, the second needs 1, and so on. Any other value throws ArgumentException before
        /// the parent link is set.
        /// </summary>
        public void AddSubInstance(InstanceGeometry subInstance)
        {
            if (subInstance.m_elementId != m_subGeometries.Count)
                throw new ArgumentException("subInstance");
            subInstance.m_parentGeometry = this;
            m_subGeometries.Add(subInstance);
        }

        /// <summary>
        /// An instance counts as valid if it or any descendant does. Recursion goes depth first,
        /// and the loop stops at the first valid sub-instance.
        /// </summary>
        public static bool IsValid(InstanceGeometry instance)
        {
            bool isAnySubInstanceInGeoValid = false;
            foreach (InstanceGeometry insGeo in instance.m_subGeometries)
            {
                isAnySubInstanceInGeoValid = IsValid(insGeo) || isAnySubInstanceInGeoValid;
                if (isAnySubInstanceInGeoValid)
                {
                    break;
                }
            }
            return (instance.IsValid() || isAnySubInstanceInGeoValid);
        }

        public bool IsValid()
        {
            // With no meshes and no curves, the spatial mesh is the only geometry left, so
            // validity depends on it alone.
            if (0 == m_geometry.Count && 0 == m_curvePntsList.Count) // Both serve as 'mesh'
            {
                if (null == m_SpatialMesh || !m_SpatialMesh.IsValid())
                    return false;
            }
            // Every TriMesh must be valid, and one bad mesh makes the whole instance invalid even
            // when curves or a spatial mesh exist. An instance with curves and no meshes passes.
            foreach (TriMesh tm in m_geometry.Values)
            {
                if (!tm.IsValid())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each call adds one polyline under its material, and the list for that material is
        /// created on first use.
        /// </summary>
        public void AddCurvePntsList(uint matId, IList<XYZ> pntsList)
        {
            if (!m_curvePntsList.ContainsKey(matId))
            {
                m_curvePntsList[matId] = new List<IList<XYZ>>();
            }
            m_curvePntsList[matId].Add(pntsList);
        }

        public void AddSpatialElement(SpatialElement spatial, View3D view)
        {
            if (spatial != null && view != null)
            {

                using SpatialElementGeometryCalculator spatialElementGeometryCalculator = new SpatialElementGeometryCalculator(spatial.Document);

                // Elements for which CanCalculateGeometry returns false get no spatial mesh at
                // all.
                if (SpatialElementGeometryCalculator.CanCalculateGeometry(spatial))
                {
                    Options lstOptions = new Options();
                    // Geometry is read for the given view, including non-visible objects and with
                    // references computed.
                    lstOptions.ComputeReferences = true; lstOptions.IncludeNonVisibleObjects = true; lstOptions.View = view;

                    GeometryElement geos = spatial.get_Geometry(lstOptions);
                    if (geos != null)
                    {
                        // The same default tessellation controls are used for every solid.
                        SolidOrShellTessellationControls controls = new SolidOrShellTessellationControls();

                        foreach (GeometryObject geo in geos)
                        {
                            // Non-solid geometry objects are skipped, as are solids whose
                            // tessellation is null or not a valid object.
                            Solid solid = geo as Solid;
                            if (solid == null)
                                continue;
                            TriangulatedSolidOrShell tessellation = SolidUtils.TessellateSolidOrShell(solid, controls);
                            if (tessellation == null || !tessellation.IsValidObject)
                                continue;

                            // The spatial mesh is created lazily, so it stays null when no solid
                            // tessellates.
                            if (null == m_SpatialMesh)
                                m_SpatialMesh = new SpatialTriMesh();

                            int vertexIdShift = 0;
                            for (int ii = 0; ii < tessellation.ShellComponentCount; ii++)
                            {// Collect vertices and indices.
                                // Each shell component numbers its vertices from 0, so its
                                // triangle indices are offset by the vertex count already stored.
                                // For example, if the first component added 8 vertices, index 2 of
                                // the second becomes 10. All solids and components append into
                                // this same mesh.
                                vertexIdShift = m_SpatialMesh.vertices.Count;
                                TriangulatedShellComponent tsc = tessellation.GetShellComponent(ii);

                                for (int jj = 0; jj < tsc.VertexCount; jj++)
                                    m_SpatialMesh.vertices.Add(tsc.GetVertex(jj));

                                for (int jj = 0; jj < tsc.TriangleCount; jj++)
                                {
                                    TriangleInShellComponent tisc = tsc.GetTriangle(jj);
                                    Int3 triangle = new Int3(tisc.VertexIndex0 + vertexIdShift, tisc.VertexIndex1 + vertexIdShift, tisc.VertexIndex2 + vertexIdShift);
                                    m_SpatialMesh.facets.Add(triangle);
                                }
                            }
                        }
                    }
                }
            }
        }
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// After disposal, ElementId and SymbolId both read as the invalid element id, and the
        /// transform is disposed.
        /// </summary>
        virtual protected void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                if (m_geometry != null)
                {
                    m_geometry.Clear();
                    (m_geometry as IDisposable)?.Dispose();
                }
                if (m_curvePntsList != null)
                {
                    m_curvePntsList.Clear();
                    (m_curvePntsList as IDisposable)?.Dispose();
                }
                m_symbolId = m_elementId = Autodesk.Revit.DB.ElementId.InvalidElementId.IntegerValue;
                m_transform?.Dispose();
                // Only the list of sub-instances is emptied here; each child is its own object
                // with its own Dispose.
                m_subGeometries?.Clear();
                (m_subGeometries as IDisposable)?.Dispose();
                (m_SpatialMesh as IDisposable)?.Dispose();
                Parent = null;
            }
        }

        #endregion
    }
}
