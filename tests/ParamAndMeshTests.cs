/*
 * Unit tests for parameter-definition caching and naming, reading and merging of colour overrides,
 * mesh flattening and appending, and sub-instance disposal. Each test builds its inputs directly
 * from Revit-style objects and checks results through public getters. The Triangle helper supplies
 * a small two-facet mesh whose normals can be told apart, and the Flat helpers turn toolkit
 * triples into plain arrays so whole sequences can be compared at once. ParamDefManager keeps a
 * cache across calls, so the assertions in the first test depend on the order they run in.
 */
using System.Linq;
using Autodesk.Revit.DB;
using RVT2LMV;
using Xunit;
using Toolkit = ExtractorToolkitInterop;

public class ParamAndMeshTests
{
    [Fact]
    public void ParamDefManagerNamesAndCachesPerParameterId()
    {
        // One manager serves every lookup below, so each call can see names and proxies cached by
        // the earlier ones.
        var manager = new ParamDefManager();
        var builtIn = new Parameter(new InternalDefinition(BuiltInParameter.ALL_MODEL_MARK, "Marque", BuiltInParameterGroup.PG_IDENTITY_DATA), "A1");
        var shared = new Parameter(new Definition("Fire Rating", BuiltInParameterGroup.PG_DATA), "2h");

        var builtInDef = manager.GetParamDef(builtIn);
        Assert.IsType<InternalDefinitionProxy>(builtInDef);
        // Same, not just equal: the second lookup for the same parameter returns the cached proxy
        // object instead of building a new one.
        Assert.Same(builtInDef, manager.GetParamDef(builtIn));
        // The English name comes from the built-in enum value, while the definition's own name
        // "Marque" is what the localized lookup returns.
        Assert.Equal("All Model Mark", manager.GetEnglishName(builtIn.Id, builtInDef));
        Assert.Equal("Marque", manager.GetLocalizedName(builtIn.Id, builtInDef));
        Assert.Equal("Identity Data", manager.GetGroupName(builtIn.Id, builtInDef));

        var sharedDef = manager.GetParamDef(shared);
        Assert.Equal("Fire Rating", manager.GetEnglishName(shared.Id, sharedDef));
        Assert.Equal("Data", manager.GetGroupName(shared.Id, sharedDef));
        // Names stay cached under the id whichever proxy is passed later.
        Assert.Equal("All Model Mark", manager.GetEnglishName(builtIn.Id, sharedDef));

        // Clear drops both the proxy cache and the name cache, which the two assertions after it
        // show.
        manager.Clear();
        Assert.NotSame(builtInDef, manager.GetParamDef(builtIn));
        // With the cache emptied, the name for the built-in id is now taken from whichever proxy
        // is passed, here the shared one.
        Assert.Equal("Fire Rating", manager.GetEnglishName(builtIn.Id, sharedDef));

        // A parameter with no definition yields no proxy, and a null proxy yields a null name.
        Assert.Null(manager.GetParamDef(new Parameter(null, "x")));
        Assert.Null(manager.GetEnglishName(builtIn.Id, null));
    }

    [Fact]
    public void ColorSettingsReadMergeTextAndEquality()
    {
        // Default override settings carry nothing to read, so the method returns false and leaves
        // the out value null.
        Assert.False(ColorSettings.ReadFromOverrideGraphicSettings(new OverrideGraphicSettings(), out var none));
        Assert.Null(none);
        // These check that the overloaded == and != operators treat a null operand correctly.
        Assert.True(none == null);
        Assert.False(none != null);
        Assert.True(ColorSettings.ReadFromOverrideGraphicSettings(new OverrideGraphicSettings().SetSurfaceTransparency(40), out var clear));
        // Only the transparency is set here, and the text is then just that number.
        Assert.Equal("40", clear.ToString());
        Assert.True(ColorSettings.ReadFromOverrideGraphicSettings(new OverrideGraphicSettings().SetProjectionLineColor(new Color(255, 0, 0)), out var red));
        // A colour read without transparency is written with a trailing "_0".
        Assert.Equal("R255G0B0_0", red.ToString());

        var merged = new ColorSettings();
        // A new ColorSettings starts as grey 127 with transparency 0.
        Assert.Equal("R127G127B127_0", merged.ToString());
        merged.Merge(clear);
        // Merging keeps the transparency 40 from the first source and takes the red colour from
        // the second, giving "R255G0B0_40".
        merged.Merge(red);
        Assert.Equal("R255G0B0_40", merged.ToString());
        // Equality compares the colour and transparency values rather than references.
        Assert.True(merged == new ColorSettings(new Color(255, 0, 0), 40));
        Assert.True(merged != red);
        Assert.False(merged == null);
    }

    /// <summary>
    /// Builds a unit square at height z split into facets (0,1,2) and (1,3,2), with normalCount
    /// normals (0,i,1) so each normal can be identified by its Y value.
    /// </summary>
    static PolymeshTopology Triangle(double z, DistributionOfNormals distribution, int normalCount) =>
        new PolymeshTopology(
            new[] { new XYZ(0, 0, z), new XYZ(1, 0, z), new XYZ(0, 1, z), new XYZ(1, 1, z) },
            new[] { new PolymeshFacet(0, 1, 2), new PolymeshFacet(1, 3, 2) },
            new[] { new UV(0, 0), new UV(1, 0), new UV(0, 1), new UV(1, 1) },
            Enumerable.Range(0, normalCount).Select(i => new XYZ(0, i, 1)).ToList(),
            distribution);

    /// <summary>
    /// Flattens each triple to X, Y, Z in order so whole sequences can be compared with one
    /// assertion.
    /// </summary>
    static double[] Flat(System.Collections.Generic.IEnumerable<Toolkit.Double3> values) => values.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();
    static int[] Flat(System.Collections.Generic.IEnumerable<Toolkit.Int3> values) => values.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray();

    [Fact]
    public void TriMeshFlattensEachDistributionOfNormals()
    {
        var perPoint = new TriMesh();
        perPoint.AppendMesh(Triangle(0, DistributionOfNormals.AtEachPoint, 4));
        Assert.Equal(new[] { 0, 1, 2, 1, 3, 2 }, Flat(perPoint.GetFacets()));
        // AtEachPoint keeps the point order: normal i of the four is (0,i,1).
        Assert.Equal(new double[] { 0, 0, 1, 0, 1, 1, 0, 2, 1, 0, 3, 1 }, Flat(perPoint.GetNormals()));
        Assert.Equal(4, perPoint.GetUvs().Count);

        var perFace = new TriMesh();
        perFace.AppendMesh(Triangle(0, DistributionOfNormals.OnePerFace, 1));
        Assert.Equal(4, perFace.GetVertices().Count);
        // OnePerFace copies the single normal (0,0,1) to each of the four vertices.
        Assert.Equal(Enumerable.Repeat(new double[] { 0, 0, 1 }, 4).SelectMany(n => n), Flat(perFace.GetNormals()));

        var perFacet = new TriMesh();
        perFacet.AppendMesh(Triangle(0, DistributionOfNormals.OnEachFacet, 2));
        // OnEachFacet duplicates vertices per facet corner: facet 0 uses points 0,1,2 and facet 1
        // uses points 1,3,2, giving six vertices indexed 0 to 5 in order.
        Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 }, Flat(perFacet.GetVertices()));
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, Flat(perFacet.GetFacets()));
        // Each facet's three corners take that facet's normal: (0,0,1) for the first, (0,1,1) for
        // the second.
        Assert.Equal(new double[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 1, 1, 0, 1, 1, 0, 1, 1 }, Flat(perFacet.GetNormals()));
        // UV 4 is the second corner of facet 1, which is point 3, so it is (1,1).
        Assert.Equal(new[] { 1.0, 1.0 }, new[] { perFacet.GetUvs()[4].U, perFacet.GetUvs()[4].V });
    }

    [Fact]
    public void TriMeshShiftsTheFacetsOfAnAppendedMesh()
    {
        var mesh = new TriMesh();
        // An empty mesh is not valid until a mesh has been appended.
        Assert.False(mesh.IsValid());
        mesh.AppendMesh(Triangle(0, DistributionOfNormals.AtEachPoint, 4));
        Assert.Equal(4, mesh.GetVertices().Count);
        mesh.AppendMesh(Triangle(2, DistributionOfNormals.AtEachPoint, 4));

        Assert.True(mesh.IsValid());
        Assert.Equal(8, mesh.GetVertices().Count);
        Assert.Equal(2.0, mesh.GetVertices()[7].Z);
        // The second mesh's indices are shifted by 4, the vertex count before it was appended, so
        // 0,1,2 becomes 4,5,6.
        Assert.Equal(new[] { 0, 1, 2, 1, 3, 2, 4, 5, 6, 5, 7, 6 }, Flat(mesh.GetFacets()));
        Assert.Equal(8, mesh.GetNormals().Count);
        Assert.Equal(8, mesh.GetUvs().Count);
    }

    [Fact]
    public void DisposingASubInstanceLeavesItsParentWhole()
    {
        var parent = new InstanceGeometry(1000);
        parent.AppendMesh(0, Triangle(0, DistributionOfNormals.OnePerFace, 1));
        var child = new InstanceGeometry(0);
        parent.AddSubInstance(child);

        // Disposing the child must not change the parent's id, validity or its single sub-instance
        // entry.
        child.Dispose();
        Assert.Equal(1000, parent.ElementId);
        Assert.True(parent.IsValid());
        Assert.Single(parent.SubInstances);
    }
}
