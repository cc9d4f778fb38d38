/*
 * Tests the property database JSON that export writes: entity names, parameter rows and flags,
 * relationships between entities, link-qualified ids, the metrics report, repeated export and
 * nested children. The Db class reads the Entities, Attributes, Values and Rows arrays back into
 * tuples so each test can query values by entity and attribute name. Shared helpers such as
 * ExampleFile, ExamplePackage, Node and TempFolder come from GeometryTests through the static
 * import.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RVT2LMV;
using Xunit;
using static GeometryTests;

public class PropertyTests
{
    /// <summary>The rows of a property database, read back from its JSON.</summary>
    class Db
    {
        public readonly List<string> Ids;
        public readonly List<(long entity, string category, string name, string display, int flags, JToken value)> Rows;

        public Db(string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            Ids = json["Entities"].Select(e => (string)e).ToList();
            // Each row holds three numbers: the entity index, an index into Attributes, and an
            // index into Values.
            Rows = json["Rows"].Select(r =>
            {
                var a = json["Attributes"][(int)r[1]];
                return ((long)r[0], (string)a["Category"], (string)a["Name"], (string)a["DisplayName"], (int)a["Flags"], json["Values"][(int)r[2]]);
            }).ToList();
        }

        /// <summary>
        /// Finds the single entity whose "__name__" row equals name; Single throws if there are
        /// none or several.
        /// </summary>
        public long Entity(string name) => Rows.Single(r => r.name == "name" && (string)r.value == name && r.category == "__name__").entity;
        public JToken[] Values(long entity, string name) => Rows.Where(r => r.entity == entity && r.name == name).Select(r => r.value).ToArray();
        /// <summary>
        /// Throws unless the entity has exactly one row with that name.
        /// </summary>
        public JToken Value(long entity, string name) => Values(entity, name).Single();
    }

    [Fact]
    public void StartWritesThePropertyDatabase()
    {
        var db = new Db(ExampleFile("properties.json"));
        long tableA = db.Entity("Table A");
        Assert.Equal("Furniture", (string)db.Value(tableA, "Category"));
        Assert.Equal("Table Family", (string)db.Value(tableA, "Family"));
        Assert.Equal("Table", (string)db.Value(tableA, "Type"));
        // The built-in mark parameter is stored under its English name "All Model Mark", with
        // "Mark" as its display name.
        var mark = db.Rows.Single(r => r.entity == tableA && r.name == "All Model Mark");
        Assert.Equal(("Identity Data", "Mark", "T-1"), (mark.category, mark.display, (string)mark.value));

        long table = db.Entity("Table");
        Assert.Equal("1.2 m", (string)db.Value(table, "Width"));
        Assert.Equal("Oak & Co", (string)db.Value(table, "Manufacturer"));
        long wall = db.Entity("Basic Wall");
        // Area carries flags 8 while Base Level carries 0.
        Assert.Equal(8, db.Rows.Single(r => r.entity == wall && r.name == "Area").flags);
        Assert.Equal(0, db.Rows.Single(r => r.entity == wall && r.name == "Base Level").flags);
        Assert.Equal("Level 1", (string)db.Value(wall, "Base Level"));

        // Two entities are named "Chair"; the instance is the one with no "flags" row, since type
        // entities carry one (the metrics test counts types the same way).
        long chair = db.Rows.Single(r => r.name == "name" && (string)r.value == "Chair" && db.Values(r.entity, "flags").Length == 0).entity;
        // Relationship values are entity indices: the chair points back to Table A through both
        // parent and Host Family, and Table A points to the chair through Sub Family.
        Assert.Equal(tableA, (long)db.Value(chair, "parent"));
        Assert.Equal(tableA, (long)db.Value(chair, "Host Family"));
        Assert.Equal(chair, (long)db.Value(tableA, "Sub Family"));
        Assert.Equal(3, db.Values(tableA, "viewable_in").Length);

        long column = db.Entity("Linked Column");
        // A linked element's id is the link's id, a slash, then the element's id, each a GUID-like
        // part with an eight-hex-digit suffix.
        Assert.Matches("^[0-9a-f-]+-[0-9a-f]{8}/[0-9a-f-]+-[0-9a-f]{8}$", db.Ids[(int)column]);
        Assert.StartsWith(db.Ids[(int)db.Entity("Linked Model")] + "/", db.Ids[(int)column]);

        var package = ExamplePackage("3D View.json");
        // The DbId in the view package is the same entity index used in the property database.
        Assert.Equal(tableA, (long)Node(package, "Table A")["DbId"]);
        Assert.Equal(column, (long)Node(package, "Linked Column")["DbId"]);
    }

    [Fact]
    public void AnUnloadedLinkLeavesTheElementsAfterItInPlaceAndViewable()
    {
        var doc = new Document("model.rvt");
        var view = doc.Add(new View3D { Name = "View" });
        // A link with a null document stands for an unloaded link.
        doc.Add(new RevitLinkInstance(null, Transform.CreateTranslation(new XYZ(50, 50, 0))) { Name = "Unloaded" });
        doc.Add(new Element { Name = "Door" }).Geometry.Add(ExampleModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 2), ElementId.InvalidElementId));

        var files = RvtExtractor.Export(doc, TempFolder());
        var db = new Db(files[0]);
        var door = Node(JObject.Parse(File.ReadAllText(files[1])), "Door");
        Assert.Equal(db.Entity("Door"), (long)door["DbId"]);
        // Element 9 of the door's fragment transform stays 0, so the link's translation of 50 does
        // not carry over to the door added after it.
        Assert.Equal(0.0, (double)door["Fragments"][0]["Transform"][9]);
        Assert.Single(db.Values(db.Entity("Door"), "viewable_in"));
        // Entity throws if no row matches, so this asserts the unloaded link still gets an entity.
        db.Entity("Unloaded");
    }

    [Fact]
    public void MetricsReportCountsWhatWasWritten()
    {
        string path = Path.Combine(TempFolder(), "properties.json"), report;
        using (var manager = new DbManager(ExampleModel.Build(), path))
        {
            manager.Export();
            report = manager.GetMetricsReport();
        }
        var db = new Db(path);

        var types = db.Rows.Where(r => r.name == "flags").Select(r => r.entity).Distinct().Count();
        // Parameter rows are those outside the "__" system categories and the Other and
        // Relationships categories.
        var parameters = db.Rows.Count(r => !r.category.StartsWith("__") && r.category != "Other" && r.category != "Relationships");
        var relationships = db.Rows.Count(r => r.name == "parent" || r.name == "Sub Family");
        // Reads the first five numbers in the report, in the order they appear.
        var counts = Regex.Matches(report, @"\d+").Cast<Match>().Take(5).Select(m => int.Parse(m.Value)).ToArray();
        // The first count must be 2; the third is every entity that is neither one of those 2 nor
        // a type.
        Assert.Equal(new[] { 2, types, db.Ids.Count - 2 - types, parameters, relationships }, counts);
    }

    [Fact]
    public void TheStartExportsTheSameOpenModelAgain()
    {
        var doc = ExampleModel.Build();
        var first = RvtExtractor.Export(doc, TempFolder());
        // After export no DbManager is left registered for the document, so the second export
        // starts fresh and must give the same file names and contents.
        Assert.Null(PropDbHospice.Instance().GetDbManager(doc));
        var second = RvtExtractor.Export(doc, TempFolder());
        Assert.Equal(first.Select(Path.GetFileName), second.Select(Path.GetFileName));
        Assert.Equal(first.Select(File.ReadAllText), second.Select(File.ReadAllText));
    }

    [Fact]
    public void NestedChildrenFollowTheirParentAndParametersWithoutDefinitionAreSkipped()
    {
        var doc = new Document("model.rvt");
        var symbol = doc.Add(new FamilySymbol { Name = "Box" });
        var child = doc.Add(new FamilyInstance(symbol, Transform.Identity) { Name = "Child" });
        var parent = doc.Add(new FamilyInstance(symbol, Transform.Identity) { Name = "Parent" });
        child.SuperComponent = parent;
        // This parameter has no definition and must produce no row.
        parent.AddParameter(new Parameter(null, "lost"));
        parent.AddParameter(new Parameter(new Definition("Kept", BuiltInParameterGroup.PG_DATA), "here"));

        string path = Path.Combine(TempFolder(), "db.json");
        using (var manager = new DbManager(doc, path))
            manager.Export();
        var db = new Db(path);

        long parentId = db.Entity("Parent"), childId = db.Entity("Child");
        // The child is added to the document first but gets the larger index, so it is written
        // after its parent.
        Assert.True(parentId < childId);
        Assert.Equal(parentId, (long)db.Value(childId, "parent"));
        Assert.DoesNotContain(db.Rows, r => (string)r.value == "lost");
        Assert.Equal("here", (string)db.Value(parentId, "Kept"));
    }
}
