/*
 * Tests linked documents, section boxes and rooms, mostly against the example model's packages,
 * using the GeometryTests helpers imported with using static. They check where a linked document's
 * elements land, which symbol instances lose their shared geometry when a section box meets them,
 * and which rooms are written for a view.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;
using static GeometryTests;

public class LinkSectionRoomTests
{
    /// <summary>
    /// The transform's values after the first nine, read as the origin it moves to.
    /// </summary>
    static double[] Origin(Newtonsoft.Json.Linq.JToken transform) => transform.Skip(9).Select(v => (double)v).ToArray();

    [Fact]
    public void StartWritesLinkedElementsUnderTheLinkNode()
    {
        var link = Node(ExamplePackage("3D View.json"), "linked.rvt");
        // The link node is offset by 20 in y, and the column's fragment transform below has the
        // same origin, 0, 20, 0.
        Assert.Equal(new[] { 0.0, 20, 0 }, Origin(link["Transform"]));
        var column = link["Children"].Single();
        Assert.Equal("Linked Column", (string)column["Name"]);
        Assert.Equal(new[] { 0.0, 20, 0 }, Origin(column["Fragments"][0]["Transform"]));
    }

    [Fact]
    public void StartGivesTheInstanceCrossingTheSectionBoxItsOwnGeometry()
    {
        var section = ExamplePackage("Section View.json");
        // In the section view Table A and Table B no longer share meshes, yet the two legs of
        // Table B still share theirs; in the 3D view the tables share as before.
        Assert.NotEqual(Meshes(Node(section, "Table A")), Meshes(Node(section, "Table B")));
        var legs = Node(section, "Table B")["Children"];
        Assert.Equal(Meshes(legs[0]), Meshes(legs[1]));
        var whole = ExamplePackage("3D View.json");
        Assert.Equal(Meshes(Node(whole, "Table A")), Meshes(Node(whole, "Table B")));
    }

    [Fact]
    public void StartWritesRoomsOfTheViewPhaseInTheMasterViewOnly()
    {
        var master = ExamplePackage("3D View.json");
        // Office is written in the master view with one fragment; Plenum is not written there, and
        // the section view leaves Office out.
        Assert.Single(Node(master, "Office")["Fragments"]);
        Assert.DoesNotContain(Nodes(master), n => (string)n["Name"] == "Plenum");
        Assert.DoesNotContain(Nodes(ExamplePackage("Section View.json")), n => (string)n["Name"] == "Office");
    }

    [Fact]
    public void OnlyElementsCrossingOrTouchingTheSectionBoxAreCut()
    {
        var doc = new Document("model.rvt");
        // The section box lies at x 99 to 106 once its own transform is applied.
        var view = doc.Add(new View3D { Name = "View", SectionBox = new BoundingBoxXYZ
        {
            Min = new XYZ(-1, -1, -1), Max = new XYZ(6, 2, 2), Transform = Transform.CreateTranslation(new XYZ(100, 0, 0)),
        } });
        var symbol = doc.Add(new FamilySymbol { Name = "Box" });
        symbol.Geometry.Add(ExampleModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), ElementId.InvalidElementId));
        // The unit box runs from 0 to 1 in each axis, so in y and z every instance lies within −1
        // to 2. In x, Inside covers 100 to 101, within 99 to 106. Crossing covers 105.5 to 106.5
        // and crosses 106. Touching covers 106 to 107 and meets the box at one face. Outside
        // covers 110 to 111, clear of it.
        foreach (var (name, x) in new[] { ("Inside", 100.0), ("Crossing", 105.5), ("Touching", 106.0), ("Outside", 110.0) })
            doc.Add(new FamilyInstance(symbol, Transform.CreateTranslation(new XYZ(x, 0, 0))) { Name = name });

        var package = Export(doc, view);
        var inside = Meshes(Node(package, "Inside"));
        // Instances wholly inside or wholly outside keep the shared symbol meshes, while crossing
        // and touching ones get meshes of their own.
        Assert.Equal(inside, Meshes(Node(package, "Outside")));
        Assert.NotEqual(inside, Meshes(Node(package, "Crossing")));
        Assert.NotEqual(inside, Meshes(Node(package, "Touching")));
    }

    [Fact]
    public void ARoomWhoseGeometryCannotBeCalculatedGivesNoMesh()
    {
        var doc = new Document("model.rvt");
        var phase = doc.Add(new Element { Name = "Phase 1" });
        var view = doc.Add(new View3D { Name = "View" });
        // The view and the room name the same phase element, so the room belongs to the view's
        // phase.
        view.AddParameter(new Parameter(new InternalDefinition(BuiltInParameter.VIEW_PHASE, "Phase", BuiltInParameterGroup.PG_PHASING), phase.Id));
        var room = doc.Add(new Room { Name = "Unbounded" });
        room.AddParameter(new Parameter(new InternalDefinition(BuiltInParameter.ROOM_PHASE, "Phase", BuiltInParameterGroup.PG_PHASING), phase.Id));

        var package = Export(doc, view);
        // The room's node is still written, but it has no fragments, and no geometry at all
        // reaches the package.
        Assert.Empty(Node(package, "Unbounded")["Fragments"]);
        Assert.Empty(package["Geometries"]);
    }
}
