// Stand-in for the host program's API, namespace Autodesk.Revit.DB: the model's data classes
// (documents, elements, types, parameters, views, filters, units). A model is built in code and
// the classes answer the add-in's calls from it. It is not the host program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
        public static ForgeTypeId Decimeters { get; } = new ForgeTypeId("unit:decimeters");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("unit:centimeters");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("unit:feet");
        public static ForgeTypeId FeetFractionalInches { get; } = new ForgeTypeId("unit:feetFractionalInches");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("unit:inches");
        public static ForgeTypeId FractionalInches { get; } = new ForgeTypeId("unit:fractionalInches");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
    }

    public class Units
    {
        private readonly ForgeTypeId m_lengthUnit;
        public Units(ForgeTypeId lengthUnit) { m_lengthUnit = lengthUnit; }
        /// <summary>
        /// Only the length spec has a unit in this stub; any other spec gives format options whose
        /// unit is null, unlike Revit, which keeps a unit for each spec of the document.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new FormatOptions(specTypeId == SpecTypeId.Length ? m_lengthUnit : null);
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId m_unit;
        public FormatOptions(ForgeTypeId unit) { m_unit = unit; }
        public ForgeTypeId GetUnitTypeId() => m_unit;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        private Color() { }
        public static Color InvalidColorValue => new Color();
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
        public bool IsAlmostEqualTo(Color other) => other != null && other.IsValid == IsValid && other.Red == Red && other.Green == Green && other.Blue == Blue;
    }

    public class Category
    {
        public Category(int id, string name) { Id = new ElementId(id); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
        public Color LineColor { get; set; } = Color.InvalidColorValue;
        public void Dispose() { }
    }

    public class Document
    {
        private readonly List<Element> m_elements = new List<Element>();
        private readonly string m_episode = Guid.NewGuid().ToString();
        private int m_nextId = 1000;

        public Document(string pathName, bool isLinked = false) { PathName = pathName; IsLinked = isLinked; }
        public string PathName { get; }
        public bool IsLinked { get; }
        public Units Units { get; set; } = new Units(UnitTypeId.Feet);
        public Units GetUnits() => Units;
        internal IEnumerable<Element> Elements => m_elements;

        /// <summary>Adds an element to the model and gives it its id and unique id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(m_nextId++);
            element.UniqueId = m_episode + "-" + element.Id.IntegerValue.ToString("x8");
            element.Document = this;
            m_elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id) => m_elements.FirstOrDefault(e => e.Id == id);
    }

    public class Element : IDisposable
    {
        private readonly List<Parameter> m_parameters = new List<Parameter>();
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; }
        public string Name { get; set; } = "";
        public Document Document { get; internal set; }
        public Category Category { get; set; }
        public ElementId TypeId { get; internal set; } = ElementId.InvalidElementId;
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();
        public ICollection<ElementId> CuttingSolids { get; } = new List<ElementId>();
        public ICollection<ElementId> CuttingVoidInstances { get; } = new List<ElementId>();

        public ElementId GetTypeId() => TypeId;

        public Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            m_parameters.Add(parameter);
            return parameter;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            m_parameters.FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId);
        public Parameter LookupParameter(string name) => m_parameters.FirstOrDefault(p => p.Definition?.Name == name);
        /// <summary>The parameters shown to a user, in the order they were added.</summary>
        public IList<Parameter> GetOrderedParameters() => m_parameters.Where(p => (p.Definition as InternalDefinition)?.Visible != false).ToList();
        /// <summary>Every parameter, hidden ones included.</summary>
        public IEnumerable Parameters => m_parameters;

        /// <summary>
        /// The options are ignored in this stub, and an element with no geometry objects gives
        /// null; Revit uses the options for detail level, view and references.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry.Count == 0 ? null : new GeometryElement(Geometry);

        /// <summary>The box around the element's geometry in model coordinates; null without geometry.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            // The view is ignored here, and the box comes from the geometry's own points, with
            // each curve sampled at nine evenly spaced parameters from 0 to 1; Revit can give the
            // box the element has in the given view instead.
            var points = GeometryPoints(Geometry, Transform.Identity).ToList();
            if (points.Count == 0)
                return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        private static IEnumerable<XYZ> GeometryPoints(IEnumerable<GeometryObject> geometry, Transform transform)
        {
            foreach (var geo in geometry)
            {
                if (geo is Solid solid)
                    foreach (var p in solid.Vertices) yield return transform.OfPoint(p);
                else if (geo is Curve curve)
                    for (int i = 0; i <= 8; i++)
                        yield return transform.OfPoint(curve.Evaluate(i / 8.0, true));
                else if (geo is GeometryInstance instance)
                    foreach (var p in GeometryPoints(instance.Symbol.Geometry, transform.Multiply(instance.Transform))) yield return p;
            }
        }

        public void Dispose() { }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; } = "";
    }

    public class FamilySymbol : ElementType { }

    public class FamilyInstance : Element
    {
        /// <summary>An instance of the symbol placed at the transform; its geometry is the symbol's.</summary>
        public FamilyInstance(FamilySymbol symbol, Transform transform)
        {
            Symbol = symbol;
            TypeId = symbol.Id;
            Geometry.Add(new GeometryInstance(symbol, transform));
        }

        public FamilySymbol Symbol { get; }
        public Element SuperComponent { get; set; }

        public ICollection<ElementId> GetSubComponentIds() =>
            Document.Elements.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).Select(f => f.Id).ToList();
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        /// <summary>0 (opaque) to 100.</summary>
        public int Transparency { get; set; }
        public Asset AppearanceAsset { get; set; }
    }

    public class Level : Element
    {
        public ElementId PlanViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId FindAssociatedPlanViewId() => PlanViewId;
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document m_linkDocument;
        private readonly Transform m_transform;
        /// <summary>A link to a model; a null document is an unloaded link.</summary>
        public RevitLinkInstance(Document linkDocument, Transform transform) { m_linkDocument = linkDocument; m_transform = transform; }
        public Document GetLinkDocument() => m_linkDocument;
        public Transform GetTotalTransform() => m_transform;
    }

    public class SpatialElement : Element { }

    public class SpatialElementGeometryCalculator : IDisposable
    {
        /// <summary>
        /// The document is ignored in this stub, and CanCalculateGeometry judges a room or space
        /// only by whether its own solids have faces, not by its boundaries as Revit does.
        /// </summary>
        public SpatialElementGeometryCalculator(Document document) { }
        public void Dispose() { }
        /// <summary>A room or space is bounded when its geometry holds a solid with faces.</summary>
        public static bool CanCalculateGeometry(SpatialElement spatial) => spatial.Geometry.OfType<Solid>().Any(s => s.Faces.Count > 0);
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum BuiltInParameter
    {
        /// <summary>
        /// Members count up from zero with INVALID first in this stub; in Revit, INVALID is -1 and
        /// the built-in parameters have large negative values.
        /// </summary>
        INVALID, VIEW_PHASE, ROOM_PHASE, ELEM_FAMILY_PARAM, ALL_MODEL_MARK, WALL_USER_HEIGHT_PARAM,
        RBS_DUCT_FITTING_LOSS_METHOD_SERVER_PARAM, RBS_PIPE_FITTING_LOSS_METHOD_SERVER_PARAM,
    }

    public enum BuiltInParameterGroup { INVALID, PG_IDENTITY_DATA, PG_CONSTRAINTS, PG_PHASING, PG_GEOMETRY, PG_DATA }

    public class Definition
    {
        private static int s_nextId = 1000000;
        private readonly BuiltInParameterGroup m_group;
        private readonly ForgeTypeId m_dataType;

        public Definition(string name, BuiltInParameterGroup group, ForgeTypeId dataType = null)
        {
            Name = name;
            m_group = group;
            m_dataType = dataType;
            ParameterId = new ElementId(s_nextId++);
        }

        internal ElementId ParameterId { get; set; }
        public string Name { get; }
        public BuiltInParameterGroup ParameterGroup => m_group;
        public ForgeTypeId GetDataType() => m_dataType;
        public ForgeTypeId GetGroupTypeId() => new ForgeTypeId("group:" + m_group);
    }

    public class InternalDefinition : Definition
    {
        /// <summary>The definition of a built-in parameter, named in the host's language.</summary>
        public InternalDefinition(BuiltInParameter parameter, string name, BuiltInParameterGroup group, bool visible = true, ForgeTypeId dataType = null)
            : base(name, group, dataType)
        {
            BuiltInParameter = parameter;
            Visible = visible;
            // Built-in ids here are -1000 minus the enum ordinal, so VIEW_PHASE (ordinal 1) gets
            // -1001; in Revit a built-in parameter's id equals its enum value.
            ParameterId = new ElementId(-1000 - (int)parameter);
        }

        public bool IsValidObject => true;
        public BuiltInParameter BuiltInParameter { get; }
        public ElementId Id => ParameterId;
        /// <summary>
        /// Fixed to false in this stub; in Revit a definition can be set to vary across group
        /// instances.
        /// </summary>
        public bool VariesAcrossGroups => false;
        public bool Visible { get; }
        public ForgeTypeId GetParameterTypeId() => new ForgeTypeId("parameter:" + BuiltInParameter);
        public ForgeTypeId GetTypeId() => GetParameterTypeId();
    }

    public class Parameter
    {
        private readonly object m_value;
        private readonly string m_unit;

        /// <summary>A parameter whose storage type follows its value: int, double, string or ElementId.</summary>
        public Parameter(Definition definition, object value, bool isReadOnly = false, string unit = null)
        {
            Definition = definition;
            m_value = value;
            IsReadOnly = isReadOnly;
            m_unit = unit;
            StorageType = value is int ? StorageType.Integer : value is double ? StorageType.Double
                : value is string ? StorageType.String : value is ElementId ? StorageType.ElementId : StorageType.None;
        }

        public Definition Definition { get; }
        public ElementId Id => Definition?.ParameterId ?? ElementId.InvalidElementId;
        public bool IsReadOnly { get; }
        public StorageType StorageType { get; }
        internal Element Element { get; set; }

        public int AsInteger() => m_value is int i ? i : 0;
        public double AsDouble() => m_value is double d ? d : 0;
        public string AsString() => m_value as string;
        public ElementId AsElementId() => m_value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as the host shows it: a referenced element's name, a number with its unit.</summary>
        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.ElementId: return Element?.Document?.GetElement(AsElementId())?.Name;
                // Doubles print with at most three decimals in the invariant culture, followed by
                // the unit passed to the constructor, so 2.54321 with unit "m" reads "2.543 m";
                // Revit formats the value by the document's units instead.
                case StorageType.Double: return AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + (m_unit == null ? "" : " " + m_unit);
                case StorageType.Integer: return AsInteger().ToString();
                default: return AsString();
            }
        }
    }

    public static class LabelUtils
    {
        /// <summary>
        /// The language is ignored in this stub and the label is built from the enum name; Revit
        /// returns its own localized label.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter parameter, LanguageType language) => Label(parameter.ToString());
        /// <summary>
        /// The PG_ prefix is dropped before the words are built, so PG_IDENTITY_DATA gives
        /// "Identity Data".
        /// </summary>
        public static string GetLabelFor(BuiltInParameterGroup group) => Label(group.ToString().Replace("PG_", ""));

        /// <summary>"ELEM_FAMILY_PARAM" reads "Elem Family Param".</summary>
        private static string Label(string name) =>
            string.Join(" ", name.Split('_').Select(w => w.Substring(0, 1) + w.Substring(1).ToLowerInvariant()));
    }

    public abstract class ElementFilter : IDisposable
    {
        public abstract bool PassesFilter(Element element);
        public void Dispose() { }
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool m_inverted;
        public ElementIsElementTypeFilter() { }
        public ElementIsElementTypeFilter(bool inverted) { m_inverted = inverted; }
        public override bool PassesFilter(Element element) => (element is ElementType) != m_inverted;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type m_type;
        public ElementClassFilter(Type type) { m_type = type; }
        public override bool PassesFilter(Element element) => m_type.IsInstanceOfType(element);
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter m_first, m_second;
        public LogicalOrFilter(ElementFilter first, ElementFilter second) { m_first = first; m_second = second; }
        public override bool PassesFilter(Element element) => m_first.PassesFilter(element) || m_second.PassesFilter(element);
    }

    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> m_elements;
        public FilteredElementCollector(Document document) { m_elements = document.Elements; }
        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            m_elements = m_elements.Where(filter.PassesFilter);
            return this;
        }
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(m_elements.ToList().GetEnumerator());
        /// <summary>
        /// Enumerating a collector with no filter applied yields every element of the document in
        /// this stub; Revit throws unless a filter has been applied first.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => m_elements.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class FilteredElementIterator : IDisposable
    {
        private readonly IEnumerator<Element> m_inner;
        internal FilteredElementIterator(IEnumerator<Element> inner) { m_inner = inner; }
        public bool MoveNext() => m_inner.MoveNext();
        public Element Current => m_inner.Current;
        public void Dispose() { }
    }

    public enum DisplayStyle { Wireframe, HLR, Shading, ShadingWithEdges, Realistic }

    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> m_categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> m_elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        public bool IsTemplate { get; set; }
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Shading;
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings settings) => m_categoryOverrides[categoryId] = settings;
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) => m_elementOverrides[elementId] = settings;
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            m_categoryOverrides.TryGetValue(categoryId, out var s) ? s : new OverrideGraphicSettings();
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            m_elementOverrides.TryGetValue(elementId, out var s) ? s : new OverrideGraphicSettings();
    }

    public class View3D : View
    {
        public ViewOrientation3D Orientation { get; set; } = new ViewOrientation3D(new XYZ(0, 0, 10), new XYZ(0, 1, 0), new XYZ(0, 0, -1));
        public CameraInfo Camera { get; set; } = new CameraInfo();
        /// <summary>The active section box; null when the view has none.</summary>
        public BoundingBoxXYZ SectionBox { get; set; }
        public bool IsSectionBoxActive => SectionBox != null;
        public BoundingBoxXYZ GetSectionBox() => SectionBox;
        public ViewOrientation3D GetOrientation() => Orientation;
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class CameraInfo
    {
        public bool IsPerspective { get; set; }
        public double TargetDistance { get; set; } = 10;
        public double HorizontalExtent { get; set; } = 20;
        public double VerticalExtent { get; set; } = 10;
    }

    public class ViewSheet : Element
    {
        public ISet<ElementId> PlacedViews { get; } = new HashSet<ElementId>();
        public ISet<ElementId> GetAllPlacedViews() => PlacedViews;
    }

    public class ViewSet : IEnumerable<View>
    {
        private readonly List<View> m_views = new List<View>();
        public bool Insert(View view)
        {
            if (m_views.Contains(view)) return false;
            m_views.Add(view);
            return true;
        }
        public IEnumerator<View> GetEnumerator() => m_views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class OverrideGraphicSettings
    {
        public bool IsValidObject => true;
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        /// <summary>Surface transparency, 0 to 100.</summary>
        public int Transparency { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
    }
}
