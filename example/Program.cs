// The host's part: builds a small model with the stand-in host API, calls the add-in's start
// with the output folder given on the command line, and prints what was written and the start's log.
using System;
using System.IO;
using Autodesk.Revit.DB;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using RVT2LMV;

/// <summary>
/// Builds the sample document that Main hands to the export, covering the cases the exporter treats
/// differently: plain elements, shared symbols, nested and rotated instances, curves, a link, rooms
/// and spaces, and views with a section box or realistic display.
/// </summary>
public static class ExampleModel
{
    /// <summary>A box solid of six four-sided faces.</summary>
    public static Solid Box(XYZ min, XYZ max, ElementId materialId)
    {
        var vertices = new XYZ[8];
        // Bit 0 of the corner index picks X, bit 1 picks Y and bit 2 picks Z; for example, i = 5
        // (binary 101) gives (max.X, min.Y, max.Z).
        for (int i = 0; i < 8; i++)
            vertices[i] = new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
        // Each face lists four corner indices; {0, 2, 3, 1} are the corners with bit 2 clear,
        // which is the min-Z face, and {4, 5, 7, 6} is the max-Z face.
        var faces = new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        return new Solid(vertices, faces, materialId);
    }

    public static Document Build()
    {
        // The document's length units are read back when the package units are set at Finish.
        var doc = new Document("example.rvt") { Units = new Units(UnitTypeId.Meters) };
        var walls = new Category(-2000011, "Walls");
        var furniture = new Category(-2000080, "Furniture");
        // The line colour sits on the category, and the graphics style made below points at this
        // category.
        var hiddenLines = new Category(-2000064, "Hidden Lines") { LineColor = new Color(255, 0, 0) };

        // Add returns the element it stores, so its Id can be used for geometry that refers to it.
        var concrete = doc.Add(new Material { Name = "Concrete", Color = new Color(180, 180, 170) });
        var oak = new Autodesk.Revit.DB.Visual.Asset("Wood - Oak");
        oak.Properties["generic_diffuse"] = new[] { 0.6, 0.4, 0.2, 1.0 };
        var oakBitmap = new Autodesk.Revit.DB.Visual.Asset("Oak Bitmap");
        // MaterialManager passes the value under this key through ResolveTexturePath before
        // copying it into the package asset.
        oakBitmap.Properties["unifiedbitmap_Bitmap"] = "1/Mats/oak.jpg";
        oak.ConnectedAssets["generic_diffuse"] = oakBitmap;
        // Only wood has an appearance asset; views whose display style is not Realistic export
        // simple colours instead.
        var wood = doc.Add(new Material { Name = "Wood", Color = new Color(150, 100, 50), Transparency = 10, AppearanceAsset = oak });
        var lineStyle = doc.Add(new GraphicsStyle { Name = "Hidden", GraphicsStyleCategory = hiddenLines });

        var view = doc.Add(new View3D { Name = "3D View" });
        view.Camera = new CameraInfo { IsPerspective = true, TargetDistance = 30, HorizontalExtent = 40, VerticalExtent = 20 };
        view.Orientation = new ViewOrientation3D(new XYZ(-20, -20, 15), new XYZ(0, 0, 1), new XYZ(1, 1, -0.5).Normalize());
        // These furniture overrides are merged over the material colour, and WriteInstance keys
        // shared symbols by material, so overridden instances do not reuse other instances'
        // geometry.
        view.SetCategoryOverrides(furniture.Id, new OverrideGraphicSettings().SetProjectionLineColor(new Color(0, 0, 255)).SetSurfaceTransparency(50));

        var wall = doc.Add(new Element { Name = "Basic Wall", Category = walls });
        wall.Geometry.Add(Box(new XYZ(0, -1, 0), new XYZ(30, 0, 10), concrete.Id));

        var leg = doc.Add(new FamilySymbol { Name = "Leg", FamilyName = "Leg Family", Category = furniture });
        leg.Geometry.Add(Box(new XYZ(0, 0, 0), new XYZ(0.2, 0.2, 2.5), wood.Id));
        var table = doc.Add(new FamilySymbol { Name = "Table", FamilyName = "Table Family", Category = furniture });
        table.Geometry.Add(Box(new XYZ(0, 0, 2.5), new XYZ(4, 2, 3), wood.Id));
        // Both legs reuse one symbol; offsets of 0.1 and 3.7 in X with a leg width of 0.2 keep
        // both legs inside the 4-wide tabletop.
        table.Geometry.Add(new GeometryInstance(leg, Transform.CreateTranslation(new XYZ(0.1, 0.1, 0))));
        table.Geometry.Add(new GeometryInstance(leg, Transform.CreateTranslation(new XYZ(3.7, 1.7, 0))));
        table.Geometry.Add(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(4, 0, 0)));
        table.Geometry.Add(Arc.Create(new XYZ(2, 1, 0), 12, 0, Math.PI, new XYZ(1, 0, 0), new XYZ(0, 1, 0)));
        // Only the table's line and arc match here, so they are the only geometry given the hidden
        // line style.
        foreach (var curve in table.Geometry)
            if (curve is Curve c) c.GraphicsStyleId = lineStyle.Id;
        var level = doc.Add(new Level { Name = "Level 1" });
        var area = new Definition("Area", BuiltInParameterGroup.PG_DATA);
        wall.AddParameter(new Parameter(area, 300.0, isReadOnly: true, unit: "m²"));
        // This value is an element id; ExportParameterValue stores the value string for ElementId
        // storage.
        wall.AddParameter(new Parameter(new Definition("Base Level", BuiltInParameterGroup.PG_CONSTRAINTS), level.Id));
        table.AddParameter(new Parameter(new Definition("Manufacturer", BuiltInParameterGroup.PG_IDENTITY_DATA), "Oak & Co"));
        table.AddParameter(new Parameter(new Definition("Width", BuiltInParameterGroup.PG_GEOMETRY), 1.2, unit: "m"));
        var mark = new InternalDefinition(BuiltInParameter.ALL_MODEL_MARK, "Mark", BuiltInParameterGroup.PG_IDENTITY_DATA);
        var tableA = doc.Add(new FamilyInstance(table, Transform.CreateTranslation(new XYZ(5, 3, 0))) { Name = "Table A", Category = furniture });
        tableA.AddParameter(new Parameter(mark, "T-1"));
        tableA.AddParameter(new Parameter(new Definition("Seats", BuiltInParameterGroup.PG_DATA), 4));
        // A nested family: the chair is a sub-component of Table A.
        var chair = doc.Add(new FamilySymbol { Name = "Chair", FamilyName = "Chair Family", Category = furniture });
        chair.Geometry.Add(Box(new XYZ(0, 0, 0), new XYZ(1, 1, 2), wood.Id));
        // Setting SuperComponent is what CacheNestedFamilyRelationship reads to map the chair to
        // Table A.
        doc.Add(new FamilyInstance(chair, Transform.CreateTranslation(new XYZ(6, 6, 0))) { Name = "Chair", Category = furniture, SuperComponent = tableA });
        // The 90° turn about Z maps (x, y) to (-y, x); the origin is set afterwards, so the 4 by 2
        // top spans X 18 to 20 and Y 3 to 7.
        var turned = Transform.CreateRotationZ(Math.PI / 2);
        turned.Origin = new XYZ(20, 3, 0);
        doc.Add(new FamilyInstance(table, turned) { Name = "Table B", Category = furniture });

        var linked = new Document("linked.rvt", true);
        linked.Add(new Element { Name = "Linked Column" }).Geometry.Add(Box(new XYZ(0, 0, 0), new XYZ(1, 1, 8), ElementId.InvalidElementId));
        // Export walks link instances after the host and writes the linked column under ids
        // prefixed by this link's unique id.
        doc.Add(new RevitLinkInstance(linked, Transform.CreateTranslation(new XYZ(0, 20, 0))) { Name = "Linked Model" });

        var existing = doc.Add(new Element { Name = "Existing" });
        var newConstruction = doc.Add(new Element { Name = "New Construction" });
        // Both definitions are named "Phase" but carry different built-in parameters: one for
        // views, one for rooms and spaces.
        var phase = new InternalDefinition(BuiltInParameter.VIEW_PHASE, "Phase", BuiltInParameterGroup.PG_PHASING);
        var roomPhase = new InternalDefinition(BuiltInParameter.ROOM_PHASE, "Phase", BuiltInParameterGroup.PG_PHASING);
        view.AddParameter(new Parameter(phase, newConstruction.Id));
        var room = doc.Add(new Autodesk.Revit.DB.Architecture.Room { Name = "Office" });
        room.AddParameter(new Parameter(roomPhase, newConstruction.Id));
        room.Geometry.Add(Box(new XYZ(0, 1, 0), new XYZ(10, 10, 9), ElementId.InvalidElementId));
        var space = doc.Add(new Autodesk.Revit.DB.Mechanical.Space { Name = "Plenum" });
        space.AddParameter(new Parameter(roomPhase, existing.Id));
        // The space sits just above the room, at Z 9 to 10 against the room's Z 0 to 9.
        space.Geometry.Add(Box(new XYZ(10, 1, 9), new XYZ(20, 10, 10), ElementId.InvalidElementId));

        // The section box holds Table B whole and crosses Table A.
        var section = doc.Add(new View3D { Name = "Section View", Orientation = view.Orientation });
        section.AddParameter(new Parameter(phase, newConstruction.Id));
        // Table B's X 18 to 20 lies inside X 6.5 to 21, while Table A's X 5 to 9 crosses the 6.5
        // face.
        section.SectionBox = new BoundingBoxXYZ { Min = new XYZ(6.5, -8, -1), Max = new XYZ(21, 18, 11) };
        // This is the one view whose materials come from appearance assets.
        doc.Add(new View3D { Name = "Realistic View", Orientation = view.Orientation, DisplayStyle = DisplayStyle.Realistic });
        return doc;
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        // The start reports through log4net: Info and above go to the console.
        var console = new ConsoleAppender { Layout = new PatternLayout("%level %logger: %message%newline"), Threshold = log4net.Core.Level.Info };
        // A log4net appender applies its layout and threshold only after ActivateOptions.
        console.ActivateOptions();
        BasicConfigurator.Configure(console);
        // The first argument, when given, is the output folder; otherwise "out" is used.
        string output = args.Length > 0 ? args[0] : "out";
        // Each returned path is read again from disk to print its size.
        foreach (string file in RvtExtractor.Export(ExampleModel.Build(), output, args.Length > 1 ? args[1] : null))
            Console.WriteLine("wrote {0} ({1} bytes)", file, new FileInfo(file).Length);
        return 0;
    }
}
