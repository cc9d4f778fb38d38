// Stand-in for the host program's API, namespace Autodesk.Revit.DB: geometry (points, transforms,
// solids, curves, symbol instances, tessellation) and the custom export that walks a 3D view and
// calls an export context. It is not the host program and renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates the host's geometry and custom-export types so that code written against
    /// Autodesk.Revit.DB can build and run here. A Solid is a vertex list plus faces given as index
    /// loops. Triangles turns each face into a fan, and both SolidUtils tessellation and
    /// PolymeshTopology.FromSolid are built from that fan. CustomExporter.Export calls Start and
    /// then OnViewBegin. It then walks the document's elements, going into loaded links and symbol
    /// instances through Begin/End pairs, and reports each solid as OnMaterial followed by
    /// OnPolymesh and each curve through OnCurve. It ends with OnViewEnd and Finish.
    /// </summary>
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public XYZ CrossProduct(XYZ b) => new XYZ(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public XYZ Normalize() { double l = Math.Sqrt(X * X + Y * Y + Z * Z); return l == 0 ? this : this * (1 / l); }
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class Transform
    {
        public XYZ Origin { get; set; } = new XYZ(0, 0, 0);
        public XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
        public XYZ BasisY { get; set; } = new XYZ(0, 1, 0);
        public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);

        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ offset) => new Transform { Origin = offset };
        /// <summary>A turn about the z axis through the origin.</summary>
        public static Transform CreateRotationZ(double angle) =>
            new Transform { BasisX = new XYZ(Math.Cos(angle), Math.Sin(angle), 0), BasisY = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0) };

        public bool IsIdentity => new[] { Origin - Identity.Origin, BasisX - Identity.BasisX, BasisY - Identity.BasisY, BasisZ - Identity.BasisZ }
            .All(d => Math.Abs(d.X) + Math.Abs(d.Y) + Math.Abs(d.Z) < 1e-9);

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        /// <summary>This transform applied after the given one.</summary>
        public Transform Multiply(Transform right) =>
            new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };

        /// <summary>The inverse of a rigid transform.</summary>
        public Transform Inverse
        {
            get
            {
                // Transposing the basis inverts only rotations, so any scaled or skewed basis
                // gives a wrong result here. Revit's Inverse handles any invertible transform.
                var t = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z),
                };
                t.Origin = t.OfVector(Origin) * -1;
                return t;
            }
        }

        public void Dispose() { }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = new XYZ(0, 0, 0);
        public XYZ Max { get; set; } = new XYZ(0, 0, 0);
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public abstract class GeometryObject { }

    public class Solid : GeometryObject
    {
        /// <summary>A solid bounded by planar faces, each a loop of indices into the vertices.</summary>
        public Solid(IList<XYZ> vertices, IList<int[]> faces, ElementId materialId)
        {
            Vertices = vertices; Faces = faces; MaterialId = materialId;
        }
        public IList<XYZ> Vertices { get; }
        public IList<int[]> Faces { get; }
        public ElementId MaterialId { get; }
        public Asset AppearanceOverride { get; set; }

        /// <summary>Each face split into a fan of triangles.</summary>
        internal IList<int[]> Triangles() =>
            Faces.SelectMany(f => Enumerable.Range(1, f.Length - 2).Select(i => new[] { f[0], f[i], f[i + 1] })).ToList();
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(Element symbol, Transform transform) { Symbol = symbol; Transform = transform; }
        public Element Symbol { get; }
        public Transform Transform { get; }
    }

    public abstract class Curve : GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public abstract double Length { get; }
        public virtual bool IsBound => true;
        public virtual bool IsCyclic => false;
        public abstract double GetEndParameter(int index);
        /// <summary>The point at a raw parameter, or at a 0-to-1 parameter when normalized.</summary>
        public XYZ Evaluate(double parameter, bool normalized) =>
            EvaluateRaw(normalized ? GetEndParameter(0) + parameter * (GetEndParameter(1) - GetEndParameter(0)) : parameter);
        protected abstract XYZ EvaluateRaw(double parameter);
        public XYZ GetEndPoint(int index) => EvaluateRaw(GetEndParameter(index));
    }

    public class Line : Curve
    {
        private readonly XYZ m_start, m_end;
        private Line(XYZ start, XYZ end) { m_start = start; m_end = end; }
        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
        public override double Length { get { var d = m_end - m_start; return Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z); } }
        public override double GetEndParameter(int index) => index == 0 ? 0 : Length;
        protected override XYZ EvaluateRaw(double parameter) => m_start + (m_end - m_start) * (parameter / Length);
    }

    public class Arc : Curve
    {
        private readonly XYZ m_center, m_xDirection, m_yDirection;
        private readonly double m_radius, m_startAngle, m_endAngle;
        private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            m_center = center; m_radius = radius; m_startAngle = startAngle; m_endAngle = endAngle; m_xDirection = xAxis; m_yDirection = yAxis;
        }
        /// <summary>An arc in the plane of the two axes, its angles measured from the x axis.</summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        public override double Length => m_radius * (m_endAngle - m_startAngle);
        public override bool IsCyclic => true;
        public override double GetEndParameter(int index) => index == 0 ? m_startAngle : m_endAngle;
        protected override XYZ EvaluateRaw(double angle) => m_center + m_xDirection * (m_radius * Math.Cos(angle)) + m_yDirection * (m_radius * Math.Sin(angle));
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly IList<GeometryObject> m_objects;
        internal GeometryElement(IList<GeometryObject> objects) { m_objects = objects; }
        public IEnumerator<GeometryObject> GetEnumerator() => m_objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    /// <summary>
    /// Empty in this stub, while Revit's class carries tessellation settings such as accuracy and
    /// level of detail.
    /// </summary>
    public class SolidOrShellTessellationControls { }

    public static class SolidUtils
    {
        /// <summary>
        /// The controls argument is ignored, so the result is always the fan of each planar face
        /// from Solid.Triangles. Revit instead tessellates to the requested controls.
        /// </summary>
        public static TriangulatedSolidOrShell TessellateSolidOrShell(Solid solid, SolidOrShellTessellationControls controls) => new TriangulatedSolidOrShell(solid);
    }

    public class TriangulatedSolidOrShell
    {
        private readonly Solid m_solid;
        internal TriangulatedSolidOrShell(Solid solid) { m_solid = solid; }
        /// <summary>
        /// Fixed values: the object is always valid and always has one component. In Revit, a solid
        /// made of several separate shells reports one component per shell.
        /// </summary>
        public bool IsValidObject => true;
        public int ShellComponentCount => 1;
        /// <summary>
        /// The index is ignored, so every index gives the same component, which holds the whole
        /// solid.
        /// </summary>
        public TriangulatedShellComponent GetShellComponent(int index) => new TriangulatedShellComponent(m_solid.Vertices, m_solid.Triangles());
    }

    public class TriangulatedShellComponent
    {
        private readonly IList<XYZ> m_vertices;
        private readonly IList<int[]> m_triangles;
        internal TriangulatedShellComponent(IList<XYZ> vertices, IList<int[]> triangles) { m_vertices = vertices; m_triangles = triangles; }
        public int VertexCount => m_vertices.Count;
        public XYZ GetVertex(int index) => m_vertices[index];
        public int TriangleCount => m_triangles.Count;
        public TriangleInShellComponent GetTriangle(int index) => new TriangleInShellComponent(m_triangles[index]);
    }

    public class TriangleInShellComponent
    {
        private readonly int[] m_indices;
        internal TriangleInShellComponent(int[] indices) { m_indices = indices; }
        public int VertexIndex0 => m_indices[0];
        public int VertexIndex1 => m_indices[1];
        public int VertexIndex2 => m_indices[2];
    }

    public static class SolidSolidCutUtils
    {
        public static ICollection<ElementId> GetCuttingSolids(Element element) => element.CuttingSolids;
    }

    public static class InstanceVoidCutUtils
    {
        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) => element.CuttingVoidInstances;
    }

    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }

    public class PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    public class PolymeshTopology
    {
        private readonly IList<XYZ> m_points, m_normals;
        private readonly IList<PolymeshFacet> m_facets;
        private readonly IList<UV> m_uvs;

        public PolymeshTopology(IList<XYZ> points, IList<PolymeshFacet> facets, IList<UV> uvs, IList<XYZ> normals, DistributionOfNormals distribution)
        {
            m_points = points; m_facets = facets; m_uvs = uvs; m_normals = normals; DistributionOfNormals = distribution;
        }

        /// <summary>A solid's triangles with one normal per facet and planar UVs.</summary>
        internal static PolymeshTopology FromSolid(Solid solid)
        {
            var facets = solid.Triangles().Select(t => new PolymeshFacet(t[0], t[1], t[2])).ToList();
            var normals = facets.Select(f => (solid.Vertices[f.V2] - solid.Vertices[f.V1]).CrossProduct(solid.Vertices[f.V3] - solid.Vertices[f.V1]).Normalize()).ToList();
            var uvs = solid.Vertices.Select(p => new UV(p.X, p.Y)).ToList();
            return new PolymeshTopology(solid.Vertices, facets, uvs, normals, DistributionOfNormals.OnEachFacet);
        }

        public IList<XYZ> GetPoints() => m_points;
        public IList<PolymeshFacet> GetFacets() => m_facets;
        public IList<UV> GetUVs() => m_uvs;
        public IList<XYZ> GetNormals() => m_normals;
        public DistributionOfNormals DistributionOfNormals { get; }
    }

    public enum RenderNodeAction { Proceed, Skip }

    public class ViewNode
    {
        private readonly View3D m_view;
        internal ViewNode(View3D view) { m_view = view; }
        public CameraInfo GetCameraInfo() => m_view.Camera;
    }

    public class SymbolGeometryId
    {
        private readonly Element m_symbol;
        internal SymbolGeometryId(Element symbol) { m_symbol = symbol; }
        public ElementId SymbolId => m_symbol.Id;
        public string AsUniqueIdentifier() => m_symbol.UniqueId;
    }

    public class InstanceNode
    {
        private readonly GeometryInstance m_instance;
        internal InstanceNode(GeometryInstance instance) { m_instance = instance; }
        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(m_instance.Symbol);
        public Transform GetTransform() => m_instance.Transform;
    }

    public class LinkNode
    {
        private readonly RevitLinkInstance m_link;
        internal LinkNode(RevitLinkInstance link) { m_link = link; }
        public Document GetDocument() => m_link.GetLinkDocument();
        public Transform GetTransform() => m_link.GetTotalTransform();
    }

    public class MaterialNode
    {
        private readonly Material m_material;
        private readonly Asset m_override;

        public MaterialNode(Document document, ElementId materialId, Asset appearanceOverride = null)
        {
            m_material = document.GetElement(materialId) as Material;
            MaterialId = m_material?.Id ?? ElementId.InvalidElementId;
            m_override = appearanceOverride;
        }

        public ElementId MaterialId { get; }
        public Color Color => m_material?.Color ?? new Color(127, 127, 127);
        /// <summary>0 (opaque) to 1.</summary>
        public double Transparency => (m_material?.Transparency ?? 0) / 100.0;
        public bool HasOverriddenAppearance => m_override != null;
        public Asset GetAppearance() => m_material?.AppearanceAsset;
        public Asset GetAppearanceOverride() => m_override;
    }

    public class CurveNode
    {
        private readonly Curve m_curve;
        internal CurveNode(Curve curve) { m_curve = curve; }
        public Curve GetCurve() => m_curve;
    }

    public class FaceNode { }
    public class LightNode { }
    public class RPCNode { }
    public class PolylineNode { }
    public class PointNode { }
    public class LineSegment { }
    public class PolylineSegments { }
    public class TextNode { }

    public interface IModelExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnLight(LightNode node);
        void OnRPC(RPCNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
        RenderNodeAction OnCurve(CurveNode node);
        RenderNodeAction OnPolyline(PolylineNode node);
        RenderNodeAction OnPoint(PointNode node);
        void OnLineSegment(LineSegment segment);
        void OnPolylineSegments(PolylineSegments segments);
        void OnText(TextNode node);
    }

    /// <summary>Walks the model elements of a 3D view in the host's order and hands them to the context.</summary>
    public class CustomExporter : IDisposable
    {
        private readonly Document m_document;
        private readonly IModelExportContext m_context;

        public CustomExporter(Document document, IModelExportContext context) { m_document = document; m_context = context; }

        public void Export(View3D view)
        {
            if (!m_context.Start())
                return;
            // The returned action is ignored, so a context that answers Skip still gets every
            // element. In Revit, Skip leaves out the view.
            m_context.OnViewBegin(new ViewNode(view));
            ExportElements(m_document);
            m_context.OnViewEnd(view.Id);
            m_context.Finish();
        }

        private void ExportElements(Document document)
        {
            foreach (var element in document.Elements.ToList())
            {
                if (m_context.IsCanceled())
                    return;
                // Types, rooms, spaces and unloaded links have no render geometry of their own.
                if (element is ElementType || element is SpatialElement || (element.Geometry.Count == 0 && (element as RevitLinkInstance)?.GetLinkDocument() == null))
                    continue;
                if (m_context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                {
                    var link = element as RevitLinkInstance;
                    if (link?.GetLinkDocument() != null)
                    {
                        var node = new LinkNode(link);
                        if (m_context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                            ExportElements(link.GetLinkDocument());
                        m_context.OnLinkEnd(node);
                    }
                    ExportGeometry(document, element.Geometry);
                }
                m_context.OnElementEnd(element.Id);
            }
        }

        private void ExportGeometry(Document document, IEnumerable<GeometryObject> geometry)
        {
            foreach (var geo in geometry)
            {
                if (geo is Solid solid)
                {
                    m_context.OnMaterial(new MaterialNode(document, solid.MaterialId, solid.AppearanceOverride));
                    m_context.OnPolymesh(PolymeshTopology.FromSolid(solid));
                }
                else if (geo is Curve curve)
                {
                    m_context.OnCurve(new CurveNode(curve));
                }
                else if (geo is GeometryInstance instance)
                {
                    var node = new InstanceNode(instance);
                    if (m_context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                        ExportGeometry(document, instance.Symbol.Geometry);
                    m_context.OnInstanceEnd(node);
                }
            }
        }

        public void Dispose() { }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement { }
}
