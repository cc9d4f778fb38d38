using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Autodesk.ExtractorUtility.Log;
using Autodesk.Revit.DB;
using ExtractorToolkitInterop;
using autodesk.cloudplatform.package;

namespace RVT2LMV
{
    public partial class RevitExporter
    {
        /// <summary>
        /// An exporter writing the package of one 3D view into the output folder. Only the master
        /// view exports rooms and spaces. Realistic views export appearance materials, others
        /// simple colours.
        /// </summary>
        public unsafe RevitExporter(Document doc, View3D view, string rootDir, bool isMasterView)
        {
            m_doc = doc;
            m_view = view;
            m_rootDir = rootDir;
            m_isMasterView = isMasterView;
            m_messages = new List<GeometryNodeMessage>();
            m_dbManager = PropDbHospice.Instance().GetDbManager(doc);

            PackagePath = Path.Combine(rootDir, string.Join("_", view.Name.Split(Path.GetInvalidFileNameChars())) + ".json");
            m_package = Package.Create(PackagePath);
            m_treeRoot = Package.GetRoot(m_package);
            m_nodeStacks = std.NodeStack.Create();
            NativeHelpers.PushStack(m_nodeStacks, m_treeRoot);
            m_viewId = std.wstring.Create(view.UniqueId);

            m_matManager = new MaterialManager(m_package, rootDir);
            m_matManager.setIsUsingSimpleMaterials(view.DisplayStyle != DisplayStyle.Realistic);
            m_matManager.Initialize(doc, view);
        }

        /// <summary>
        /// The file the package is saved to.
        /// </summary>
        public string PackagePath { get; }

        /// <summary>
        /// Errors met while exporting elements.
        /// </summary>
        public IList<GeometryNodeMessage> Messages
        {
            get { return m_messages; }
        }

        public virtual unsafe RenderNodeAction OnViewBegin(ViewNode node)
        {
            using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnViewBegin"))
            {
                AddCamera(node);
                m_isSectionBoxEnabled = m_view.IsSectionBoxActive;
                m_sectionBox = m_isSectionBoxEnabled ? m_view.GetSectionBox() : null;
                // Elements of the view are written under a node of their own, popped in OnViewEnd.
                NativeHelpers.PushStack(m_nodeStacks, InstanceTreeNode.AddChild(m_package, m_treeRoot, m_view.Name, null));
                ExportSpatialElements(m_view);
            }
            GC.KeepAlive(this);
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Elements of the linked document are looked up in it and written under a link node
        /// carrying the link's transform; OnLinkEnd pops both.
        /// </summary>
        public virtual unsafe RenderNodeAction OnLinkBegin(LinkNode node)
        {
            using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnLinkBegin"))
            {
                Document linkedDoc = node.GetDocument();
                m_linkedDocs.Push(linkedDoc);
                NativeHelpers.PushStack(m_nodeStacks, InstanceTreeNode.AddChild(m_package, StackTopNode(), linkedDoc.PathName, ToMatrix(node.GetTransform())));
                Log.DebugFormat("RVT2LMV::RevitExporter::OnLinkBegin of document {0}", linkedDoc.PathName);
            }
            GC.KeepAlive(this);
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Commits the property database and saves the package with its camera, scene box and units.
        /// </summary>
        public virtual unsafe void Finish()
        {
            using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::Finish"))
            {
                m_dbManager?.CommitTransaction();
                if (m_camera != null)
                    Package.SetCamera(m_package, m_camera);
                if (m_isSceneBboxInitialized)
                    Package.SetSceneBox(m_package, m_sceneBboxMin, m_sceneBboxMax);
                string units;
                if (!m_rvtLmvUnitMap.TryGetValue(m_doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId(), out units))
                    units = "foot";
                Package.SetUnits(m_package, units);
                Package.Save(m_package);
                Log.InfoFormat("Package of view {0} saved to {1}", m_view.Name, PackagePath);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Writes an element as a node under the stack top, tied to its entity, with its own and
        /// its sub-instances' geometry placed by the transforms of the links it sits in.
        /// </summary>
        private unsafe void WriteInstanceGeometryIntoLMV(Element elem, InstanceGeometry geometry)
        {
            InstanceTreeNode* node = InstanceTreeNode.AddChild(m_package, StackTopNode(), elem.Name, ToMatrix(geometry.Transform));
            LinkGNodeToPropertyDb(elem, node);

            Transform linkTransform = Transform.Identity;
            foreach (RevitLinkInstance link in m_links.Reverse())
                linkTransform = linkTransform.Multiply(link.GetTotalTransform());
            WriteInstance(node, geometry, linkTransform);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The tree node on top of the node stack.
        /// </summary>
        private unsafe InstanceTreeNode* StackTopNode()
        {
            // Reads the stack top as a 64-bit value and reinterprets it as the current tree node
            // pointer, so this relies on 64-bit pointers.
            return (InstanceTreeNode*)*(long*)NativeHelpers.GetStackTop(m_nodeStacks);
        }

        /// <summary>
        /// A symbol's geometry is written once and its later instances with the same materials
        /// reuse it, unless the element is cut. Sub-instances get child nodes with their composed transforms.
        /// </summary>
        private unsafe void WriteInstance(InstanceTreeNode* node, InstanceGeometry geometry, Transform parentTransform)
        {
            Transform transform = geometry.Transform == null ? parentTransform : parentTransform.Multiply(geometry.Transform);
            // Instances drawn with other materials (the view's overrides) do not share.
            string symbolKey = geometry.SymbolUniqueId + ":" + string.Join(",", geometry.Geometry.Keys.Concat(geometry.CurvesList.Keys));
            bool isShared = !string.IsNullOrEmpty(geometry.SymbolUniqueId) && !m_isCurrentElementCut;
            SharedSymbolData symbolData;
            if (isShared && m_symbols.TryGetValue(symbolKey, out symbolData))
            {
                foreach (var materialData in symbolData.GeoData)
                    foreach (GeometryData data in materialData.Value)
                        AddFragment(node, data, materialData.Key, transform);
            }
            else
            {
                symbolData = isShared ? new SharedSymbolData(symbolKey) : null;
                foreach (var mesh in geometry.Geometry)
                {
                    IList<Double3> vertices = mesh.Value.GetVertices();
                    string name = Package.AddMesh(m_package, vertices, mesh.Value.GetNormals(), mesh.Value.GetUvs(), mesh.Value.GetFacets());
                    AddGeometry(node, name, vertices, (int)mesh.Key, transform, symbolData);
                }
                foreach (var curves in geometry.CurvesList)
                {
                    var polylines = curves.Value.Select(points => (IList<Double3>)points.Select(TriMesh.ToDouble3).ToList()).ToList();
                    AddGeometry(node, Package.AddLines(m_package, polylines), polylines.SelectMany(points => points), (int)curves.Key, transform, symbolData);
                }
                if (geometry.SpatialMesh != null && geometry.SpatialMesh.IsValid())
                {
                    var vertices = geometry.SpatialMesh.vertices.Select(TriMesh.ToDouble3).ToList();
                    string name = Package.AddMesh(m_package, vertices, new List<Double3>(), new List<ExtractorToolkitInterop.UV>(), geometry.SpatialMesh.facets);
                    AddGeometry(node, name, vertices, m_matManager.defaultColorIndexFor3D, transform, null);
                }
                if (symbolData != null)
                    m_symbols[symbolKey] = symbolData;
            }

            foreach (InstanceGeometry sub in geometry.SubInstances)
            {
                if (!InstanceGeometry.IsValid(sub))
                    continue;
                string name = GetCurrentDocument().GetElement(new ElementId(sub.SymbolId))?.Name ?? sub.SymbolId.ToString();
                WriteInstance(InstanceTreeNode.AddChild(m_package, node, name, ToMatrix(sub.Transform)), sub, transform);
            }
        }

        private unsafe void AddGeometry(InstanceTreeNode* node, string name, IEnumerable<Double3> points, int material, Transform transform, SharedSymbolData symbolData)
        {
            var min = new Float3();
            var max = new Float3();
            min.Set(float.MaxValue, float.MaxValue, float.MaxValue);
            max.Set(float.MinValue, float.MinValue, float.MinValue);
            foreach (Double3 p in points)
            {
                min.Set(Math.Min(min.Get(0), (float)p.X), Math.Min(min.Get(1), (float)p.Y), Math.Min(min.Get(2), (float)p.Z));
                max.Set(Math.Max(max.Get(0), (float)p.X), Math.Max(max.Get(1), (float)p.Y), Math.Max(max.Get(2), (float)p.Z));
            }
            var data = new GeometryData(name, new KeyValuePair<Float3, Float3>(min, max));
            symbolData?.AddGeometryData(material, data);
            AddFragment(node, data, material, transform);
        }

        /// <summary>
        /// Places a geometry under the node; its box, moved by the transform, grows the scene box.
        /// </summary>
        private unsafe void AddFragment(InstanceTreeNode* node, GeometryData data, int material, Transform transform)
        {
            Float3 boxMin = data.BoundingBox.Key, boxMax = data.BoundingBox.Value;
            var bounds = Bounds(new XYZ(boxMin.Get(0), boxMin.Get(1), boxMin.Get(2)), new XYZ(boxMax.Get(0), boxMax.Get(1), boxMax.Get(2)), transform);
            var min = new Float3();
            var max = new Float3();
            min.Set((float)bounds.min.X, (float)bounds.min.Y, (float)bounds.min.Z);
            max.Set((float)bounds.max.X, (float)bounds.max.Y, (float)bounds.max.Z);
            InstanceTreeNode.AddFragment(node, data.Name, material, ToMatrix(transform), min, max);

            if (!m_isSceneBboxInitialized)
            {
                m_sceneBboxMin.Set(min.Get(0), min.Get(1), min.Get(2));
                m_sceneBboxMax.Set(max.Get(0), max.Get(1), max.Get(2));
            }
            ExtendBy(min, max);
        }

        /// <summary>
        /// The basis columns then the origin; null for no transform.
        /// </summary>
        private static double[] ToMatrix(Transform transform)
        {
            return transform == null ? null : new[] { transform.BasisX, transform.BasisY, transform.BasisZ, transform.Origin }.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();
        }

        /// <summary>
        /// The axis-aligned box around a box's eight corners moved by the transform.
        /// </summary>
        private static (XYZ min, XYZ max) Bounds(XYZ min, XYZ max, Transform transform)
        {
            var corners = Enumerable.Range(0, 8).Select(i => transform.OfPoint(new XYZ(
                (i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z))).ToList();
            return (new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)));
        }

        /// <summary>
        /// True when the element's box, taken into the section box's frame, overlaps the section
        /// box without lying wholly inside it.
        /// </summary>
        private bool IsBoundingBoxIntersectWithSectionBox(BoundingBoxXYZ bbox)
        {
            var (min, max) = Bounds(bbox.Min, bbox.Max, m_sectionBox.Transform.Inverse.Multiply(bbox.Transform));
            XYZ sectionMin = m_sectionBox.Min, sectionMax = m_sectionBox.Max;
            bool overlaps = min.X <= sectionMax.X && max.X >= sectionMin.X && min.Y <= sectionMax.Y && max.Y >= sectionMin.Y && min.Z <= sectionMax.Z && max.Z >= sectionMin.Z;
            bool inside = min.X >= sectionMin.X && max.X <= sectionMax.X && min.Y >= sectionMin.Y && max.Y <= sectionMax.Y && min.Z >= sectionMin.Z && max.Z <= sectionMax.Z;
            return overlaps && !inside;
        }

        /// <summary>
        /// Frees what the constructor allocated; safe from the finalizer and when called twice.
        /// </summary>
        private unsafe void ReleaseNativeResources()
        {
            m_matManager?.Dispose();
            m_matManager = null;
            std.NodeStack.Release(m_nodeStacks);
            m_nodeStacks = null;
            if (m_viewId != null)
                UnsafeBuffer.@delete((byte*)m_viewId, 32);
            m_viewId = null;
            Package.Release(m_package);
            m_package = null;
            m_treeRoot = null;
            m_nextNode = null;
        }
    }
}
