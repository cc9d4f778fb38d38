/*
 * Tests the geometry side of the view export. Each test either builds a small document in memory
 * or reads a package that RvtExtractor.Export wrote once for the example model, then checks the
 * JSON package through the helpers at the top. Export runs RevitExporter through CustomExporter
 * over one view and parses the package it writes. Nodes, Node, Meshes and Color pull nodes,
 * fragment geometry ids and material colours out of that package. Comparing the Meshes arrays of
 * two nodes is how the tests tell shared geometry from geometry written per element; the other
 * test classes import these helpers with using static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RVT2LMV;
using Xunit;

public class GeometryTests
{
    /// <summary>
    /// Each call gives a new folder name under the system temp folder, so repeated exports of one
    /// document never write into each other's output; the folder itself is not created here.
    /// </summary>
    public static string TempFolder() => Path.Combine(Path.GetTempPath(), "rvt2lmv-" + Guid.NewGuid());

    /// <summary>
    /// Exports one view into a fresh folder and returns the package parsed. The file is read inside
    /// the using block, before the exporter is disposed, and the exporter's messages are appended
    /// to the list only when a list is passed.
    /// </summary>
    public static JObject Export(Document doc, View3D view, List<GeometryNodeMessage> messages = null, bool isMasterView = true)
    {
        using (var exporter = new RevitExporter(doc, view, TempFolder(), isMasterView))
        {
            new CustomExporter(doc, exporter).Export(view);
            messages?.AddRange(exporter.Messages);
            return JObject.Parse(File.ReadAllText(exporter.PackagePath));
        }
    }

    /// <summary>
    /// The example model is built and exported on first use, and the list of written files is then
    /// shared by every test in this and the other test classes; Lazy's default mode also runs the
    /// export only once when first calls come in concurrently.
    /// </summary>
    static readonly Lazy<IList<string>> ExampleFiles = new Lazy<IList<string>>(() => RvtExtractor.Export(ExampleModel.Build(), TempFolder()));

    /// <summary>A file the start wrote for the example model.</summary>
    public static string ExampleFile(string name) => ExampleFiles.Value.Single(f => Path.GetFileName(f) == name);
    /// <summary>
    /// ExampleFile uses Single, so a view file that was not written, or a name that matches several
    /// files, throws at once.
    /// </summary>
    public static JObject ExamplePackage(string name) => JObject.Parse(File.ReadAllText(ExampleFile(name)));

    /// <summary>
    /// The JSONPath takes every entry of every Children array at any depth, so a node is found only
    /// if it sits in some Children array, and the root itself is never returned.
    /// </summary>
    public static IEnumerable<JToken> Nodes(JObject package) => package.SelectTokens("$..Children[*]");
    /// <summary>
    /// Single needs the name to be unique across the whole tree: a name shared by several nodes,
    /// such as Leg, throws here and has to be reached through its parent's Children.
    /// </summary>
    public static JToken Node(JObject package, string name) => Nodes(package).Single(n => (string)n["Name"] == name);
    /// <summary>
    /// The geometry ids of the node's fragments, in fragment order; equal arrays for two nodes mean
    /// both point at the same written meshes.
    /// </summary>
    public static string[] Meshes(JToken node) => node["Fragments"].Select(f => (string)f["Geometry"]).ToArray();
    /// <summary>
    /// A fragment's Material is an index into the package's Materials array, and the entry's Color
    /// is read as four floats: red, green, blue and alpha.
    /// </summary>
    static float[] Color(JObject package, JToken fragment) => package["Materials"][(int)fragment["Material"]]["Color"].ToObject<float[]>();
    static float[] Color(JObject package, string name) => Color(package, Node(package, name)["Fragments"][0]);

    /// <summary>A document with a view and a symbol holding one box, and two instances of it.</summary>
    static (Document doc, View3D view, FamilyInstance first, FamilyInstance second) TwoInstances()
    {
        var doc = new Document("model.rvt");
        var view = doc.Add(new View3D { Name = "View" });
        var symbol = doc.Add(new FamilySymbol { Name = "Box" });
        symbol.Geometry.Add(ExampleModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), ElementId.InvalidElementId));
        // Both instances place the same unit box of the one symbol, at x 5 and x 9, with no
        // material, so a test can change one of them and compare the two.
        var first = doc.Add(new FamilyInstance(symbol, Transform.CreateTranslation(new XYZ(5, 0, 0))) { Name = "First" });
        var second = doc.Add(new FamilyInstance(symbol, Transform.CreateTranslation(new XYZ(9, 0, 0))) { Name = "Second" });
        return (doc, view, first, second);
    }

    [Fact]
    public void StartWritesTheExampleViewPackage()
    {
        var package = ExamplePackage("3D View.json");

        var tableA = Node(package, "Table A");
        var tableB = Node(package, "Table B");
        Assert.Equal(new[] { "Leg", "Leg" }, tableA["Children"].Select(n => (string)n["Name"]));
        // The mesh ids are equal but the transforms differ: the two tables share their written
        // geometry and differ only in where their fragments are placed.
        Assert.Equal(Meshes(tableA), Meshes(tableB));
        Assert.NotEqual(tableA["Fragments"][0]["Transform"].ToString(), tableB["Fragments"][0]["Transform"].ToString());
        // The first leg of Table A and the second leg of Table B point at one geometry entry, so
        // identical legs are shared across tables whatever their order.
        Assert.Equal(tableA["Children"][0]["Fragments"][0]["Geometry"], tableB["Children"][1]["Fragments"][0]["Geometry"]);

        // The arc (radius 12, longer than 10) is sampled into ten segments or a point more.
        var polylines = package["Geometries"][Meshes(tableA)[1]]["Polylines"];
        // The second fragment of Table A holds the polylines, and its first polyline is a single
        // segment of two points.
        Assert.Equal(2, polylines[0].Count());
        Assert.InRange(polylines[1].Count(), 11, 12);

        // Channels are written as floats from 0 to 1, each 0 to 255 value divided by 255, with
        // alpha 1 where nothing is transparent.
        Assert.Equal(new[] { 180 / 255f, 180 / 255f, 170 / 255f, 1f }, Color(package, "Basic Wall"));
        // The table's two fragments carry different materials: blue at half transparency, and
        // opaque red.
        Assert.Equal(new[] { 0f, 0f, 1f, 0.5f }, Color(package, tableA["Fragments"][0]));
        Assert.Equal(new[] { 1f, 0f, 0f, 1f }, Color(package, tableA["Fragments"][1]));

        Assert.Equal(new[] { -20f, -20f, 15f }, package["Camera"]["Position"].ToObject<float[]>());
        Assert.True((bool)package["Camera"]["IsPerspective"]);
        // FOV is compared in radians to five decimals: 2 × atan(40 / 60) = 2 × 0.5880 ≈ 1.1760.
        Assert.Equal(2 * Math.Atan(40 / 60.0), (double)package["Camera"]["FOV"], 5);
        Assert.Equal("meter", (string)package["Units"]);

        var sceneMin = package["SceneBoxMin"].ToObject<float[]>();
        var sceneMax = package["SceneBoxMax"].ToObject<float[]>();
        // Every fragment box at any depth, link children included, must lie within the scene box
        // on each of the three axes.
        foreach (var fragment in package.SelectTokens("$..Fragments[*]"))
            for (int i = 0; i < 3; i++)
            {
                Assert.InRange((float)fragment["BoxMin"][i], sceneMin[i], sceneMax[i]);
                Assert.InRange((float)fragment["BoxMax"][i], sceneMin[i], sceneMax[i]);
            }
        Assert.Equal(new[] { -5f, -7f, 0f }, sceneMin);
    }

    [Fact]
    public void AnElementsOverridesMergeOverItsCategorysAndItsMaterial()
    {
        // Both instances get the same category, so the category override below reaches both, while
        // the element override reaches only Second.
        var (doc, view, first, second) = TwoInstances();
        var category = new Category(-2000080, "Furniture");
        first.Category = second.Category = category;
        var material = doc.Add(new Material { Name = "Paint", Color = new Color(10, 20, 30), Transparency = 20 });
        // First.Symbol is the one symbol both instances were built with, so this material box
        // replaces the geometry of both.
        first.Symbol.Geometry[0] = ExampleModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), material.Id);
        view.SetCategoryOverrides(category.Id, new OverrideGraphicSettings().SetSurfaceTransparency(50));
        view.SetElementOverrides(second.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)));

        var package = Export(doc, view);
        // First keeps the material's colour, but its alpha of 0.5 comes from the category's 50
        // percent transparency, not from the material's own 20.
        Assert.Equal(new[] { 10 / 255f, 20 / 255f, 30 / 255f, 0.5f }, Color(package, "First"));
        // Second's red projection line colour replaces the material colour, while the category's
        // alpha of 0.5 still applies, so the element and category overrides combine.
        Assert.Equal(new[] { 1f, 0f, 0f, 0.5f }, Color(package, "Second"));
        // Once their overrides differ, the two instances no longer point at the same meshes.
        Assert.NotEqual(Meshes(Node(package, "First")), Meshes(Node(package, "Second")));
    }

    [Fact]
    public void ALinkedElementTakesNoOverrideOfTheHostElementWithItsId()
    {
        var doc = new Document("model.rvt");
        var host = doc.Add(new Element { Name = "Host" });
        host.Geometry.Add(ExampleModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), ElementId.InvalidElementId));
        var view = doc.Add(new View3D { Name = "View" });
        view.SetElementOverrides(host.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(0, 0, 255)));
        var linked = new Document("linked.rvt", true);
        var column = linked.Add(new Element { Name = "Linked Column" });
        column.Geometry.Add(ExampleModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), linked.Add(new Material { Name = "Paint", Color = new Color(10, 20, 30) }).Id));
        // The link places the linked document with the identity transform, so the column's box
        // sits where the host's box does.
        doc.Add(new RevitLinkInstance(linked, Transform.Identity) { Name = "Link" });

        var package = Export(doc, view);
        // The ids are equal, so nothing but the document the element comes from can keep the
        // host's override off the column.
        Assert.Equal(host.Id, column.Id);
        // The host takes the blue override; alpha stays 1 because nothing sets transparency.
        Assert.Equal(new[] { 0f, 0f, 1f, 1f }, Color(package, "Host"));
        Assert.Equal(new[] { 10 / 255f, 20 / 255f, 30 / 255f, 1f }, Color(package, "Linked Column"));
    }

    [Fact]
    public void SymbolGeometryIsSharedOnlyByUncutElements()
    {
        var (doc, view, first, second) = TwoInstances();
        var package = Export(doc, view);
        // Uncut instances of one symbol point at the same meshes.
        Assert.Equal(Meshes(Node(package, "First")), Meshes(Node(package, "Second")));

        // Once Second is cut by First's solid, their meshes differ.
        second.CuttingSolids.Add(first.Id);
        package = Export(doc, view);
        Assert.NotEqual(Meshes(Node(package, "First")), Meshes(Node(package, "Second")));

        second.CuttingSolids.Clear();
        // With the solid cut cleared, listing Second among First's cutting void instances
        // separates their meshes as well.
        first.CuttingVoidInstances.Add(second.Id);
        package = Export(doc, view);
        Assert.NotEqual(Meshes(Node(package, "First")), Meshes(Node(package, "Second")));
    }

    /// <summary>
    /// This curve is neither a line nor an arc: it is 20 long, its parameters run from 0 to 20, and
    /// each point lies on a sine wave. It serves as the theory's other case.
    /// </summary>
    class Wave : Curve
    {
        public override double Length => 20;
        public override double GetEndParameter(int index) => index == 0 ? 0 : 20;
        protected override XYZ EvaluateRaw(double parameter) => new XYZ(parameter, Math.Sin(parameter), 0);
    }

    class Broken : Wave
    {
        /// <summary>
        /// Evaluation gives null instead of a point, which makes the element holding this curve
        /// fail during export.
        /// </summary>
        protected override XYZ EvaluateRaw(double parameter) => null;
    }

    [Theory]
    [InlineData("line", 2)]
    [InlineData("short arc", 2)]
    [InlineData("long arc", 11)]
    [InlineData("other", 11)]
    public void CurvesAreSampledByType(string kind, int points)
    {
        var doc = new Document("model.rvt");
        var view = doc.Add(new View3D { Name = "View" });
        // A line keeps two points even at length 50. The quarter arc of radius 3, about 4.71 long,
        // also keeps two. The arc of radius 10 over 2.5 radians, 25 long, and the 20-long wave
        // both get 11.
        var curve = kind == "line" ? Line.CreateBound(new XYZ(0, 0, 0), new XYZ(50, 0, 0))
            : kind == "short arc" ? Arc.Create(new XYZ(0, 0, 0), 3, 0, Math.PI / 2, new XYZ(1, 0, 0), new XYZ(0, 1, 0))
            : kind == "long arc" ? Arc.Create(new XYZ(0, 0, 0), 10, 0, 2.5, new XYZ(1, 0, 0), new XYZ(0, 1, 0))
            : (Curve)new Wave();
        doc.Add(new Element { Name = "Curve" }).Geometry.Add(curve);

        var package = Export(doc, view);
        var sampled = package["Geometries"][Meshes(Node(package, "Curve"))[0]]["Polylines"][0];
        Assert.Equal(points, sampled.Count());
        // The last sampled point must match the curve's end point in x to nine decimals: 50 for
        // the line, about 0 for the short arc, 10 cos 2.5 ≈ −8.011 for the long arc and 20 for the
        // wave.
        Assert.Equal(curve.GetEndPoint(1).X, (double)sampled.Last()[0], 9);
    }

    [Fact]
    public void ALoneIdentityInstanceCollapsesIntoItsElement()
    {
        var (doc, view, first, _) = TwoInstances();
        // First now holds a box of its own as well as its symbol's geometry.
        first.Geometry.Add(ExampleModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), ElementId.InvalidElementId));
        var lone = doc.Add(new Element { Name = "Lone" });
        // Lone holds nothing but an identity instance of the same symbol.
        lone.Geometry.Add(new GeometryInstance(first.Symbol, Transform.Identity));

        var package = Export(doc, view);
        Assert.Empty(Node(package, "Second")["Children"]);
        // Second's only instance is folded into its node: the node has no child, and the node's
        // transform, whose values after the first nine are the origin, carries the instance's
        // translation of 9, 0, 0.
        Assert.Equal(new[] { 9.0, 0, 0 }, Node(package, "Second")["Transform"].Skip(9).Select(v => (double)v));
        Assert.Empty(Node(package, "Lone")["Children"]);
        // First, which has its own box beside the instance, keeps the instance as its single
        // child.
        Assert.Single(Node(package, "First")["Children"]);
    }

    [Fact]
    public void AnEmptyInstanceIsNotWritten()
    {
        var (doc, view, first, _) = TwoInstances();
        var empty = doc.Add(new FamilySymbol { Name = "Empty" });
        // This instance uses a symbol with no geometry and a null transform; First must still show
        // only the one child it had before.
        first.Geometry.Add(new GeometryInstance(empty, null));

        Assert.Single(Node(Export(doc, view), "First")["Children"]);
    }

    [Fact]
    public void AnElementThatFailsIsReportedAndTheExportGoesOn()
    {
        var (doc, view, first, _) = TwoInstances();
        var broken = doc.Add(new Element { Name = "Broken" });
        // Broken's curve evaluates to null, so exporting Broken fails; Late is added to the
        // document after it.
        broken.Geometry.Add(new Broken());
        var late = doc.Add(new Element { Name = "Late" });
        late.Geometry.Add(new Wave());

        var messages = new List<GeometryNodeMessage>();
        var package = Export(doc, view, messages);
        // Exactly one message is expected: an error naming the broken element by its integer id as
        // text. The element added after it is still written, once.
        Assert.Equal(broken.Id.IntegerValue.ToString(), messages.Single().NodeId);
        Assert.Equal(GeometryNodeMessageType.Error, messages.Single().Type);
        Assert.Single(Nodes(package), n => (string)n["Name"] == "Late");
    }
}
