/*
 * Tests the helpers reached through the REUtils singleton, GlobalIdGenerator and LevelWrapper:
 * GUID matching, lookup of fitting-loss servers, parameter lookup and ordering, traversal of
 * nested links, sheet sub-views, file size, global ids and a level's plan view. Each test builds a
 * small document or registry by hand and checks the helper's return value, including the null and
 * invalid cases.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using RVT2LMV;
using RVT2LMV.RvtExtractorUtils;
using Xunit;

public class UtilsTests
{
    /// <summary>
    /// A minimal server whose fresh Guid lets each lookup by id string match just one server.
    /// </summary>
    class Server : IExternalServer
    {
        public Guid Id = Guid.NewGuid();
        public Guid GetServerId() => Id;
    }

    static readonly REUtils Utils = REUtils.Instance();

    [Fact]
    public void IsGuidMatchesOnlyAWholeGuid()
    {
        Assert.True(Utils.IsGuid("60f91daf-3dd7-4283-a86d-24137b73f3da"));
        // A GUID followed by a suffix is rejected, and so is a truncated one.
        Assert.False(Utils.IsGuid("60f91daf-3dd7-4283-a86d-24137b73f3da-0001fd0b"));
        Assert.False(Utils.IsGuid("60f91daf-3dd7-4283-a86d"));
    }

    [Fact]
    public void GetExternalServerAnswersOnlyTheFittingLossServices()
    {
        var duct = new Server();
        var pipe = new Server();
        ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DuctFittingAndAccessoryPressureDropService).AddServer(duct);
        ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.PipeFittingAndAccessoryPressureDropService).AddServer(pipe);

        Assert.Same(duct, Utils.GetExternalServer(duct.Id.ToString(), BuiltInParameter.RBS_DUCT_FITTING_LOSS_METHOD_SERVER_PARAM));
        Assert.Same(pipe, Utils.GetExternalServer(pipe.Id.ToString(), BuiltInParameter.RBS_PIPE_FITTING_LOSS_METHOD_SERVER_PARAM));
        // The pipe server's id is not found through the duct service, so the parameter picks which
        // registry is searched.
        Assert.Null(Utils.GetExternalServer(pipe.Id.ToString(), BuiltInParameter.RBS_DUCT_FITTING_LOSS_METHOD_SERVER_PARAM));
        // A parameter that is not one of the two fitting-loss ones yields null.
        Assert.Null(Utils.GetExternalServer(duct.Id.ToString(), BuiltInParameter.ALL_MODEL_MARK));
    }

    [Fact]
    public void ParametersAreFoundByNameBuiltInAndOrder()
    {
        var doc = new Document("host.rvt");
        var wall = doc.Add(new Element());
        var mark = wall.AddParameter(new Parameter(new Definition("Mark", BuiltInParameterGroup.PG_IDENTITY_DATA), "A1"));
        var hidden = wall.AddParameter(new Parameter(new InternalDefinition(BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Height", BuiltInParameterGroup.PG_CONSTRAINTS, visible: false), 3.0));
        var family = wall.AddParameter(new Parameter(new InternalDefinition(BuiltInParameter.ELEM_FAMILY_PARAM, "Family", BuiltInParameterGroup.PG_IDENTITY_DATA), "Basic Wall"));

        Assert.Same(mark, Utils.LookupParameter(wall, "Mark"));
        Assert.Null(Utils.LookupParameter(wall, "Missing"));
        // Found by its ELEM_FAMILY_PARAM built-in value rather than by name.
        Assert.Same(family, Utils.GetFamilyParameter(wall));
        // Without the flag the parameter with visible: false is left out; the rest keep the order
        // they were added in, and a null element gives null.
        Assert.Equal(new[] { mark, family }, Utils.GetParameters(wall, false));
        Assert.Equal(new[] { mark, hidden, family }, Utils.GetParameters(wall, true));
        Assert.Null(Utils.GetParameters(null, true));
    }

    [Fact]
    public void LinksAreFoundThroughLinksOfLinksAndUnloadedOnesSkipped()
    {
        var host = new Document("host.rvt");
        var a = new Document("a.rvt", true);
        var b = new Document("b.rvt", true);
        var toA = host.Add(new RevitLinkInstance(a, Transform.Identity));
        var toAagain = host.Add(new RevitLinkInstance(a, Transform.Identity));
        host.Add(new RevitLinkInstance(null, Transform.Identity));
        var toB = a.Add(new RevitLinkInstance(b, Transform.Identity));

        // Depth-first: each link is followed by the links inside its document, so toB appears
        // after both toA and toAagain, while the link with no document is skipped.
        Assert.Equal(new[] { toA, toB, toAagain, toB }, Utils.GetLinkInstances(host));
        // Each linked document appears once even when reached through several links.
        Assert.Equal(new[] { a, b }, Utils.GetLinkedDocuments(host));
    }

    [Fact]
    public void SubViewsOfASheetAreItsPlacedViews()
    {
        var doc = new Document("host.rvt");
        var view = doc.Add(new View3D());
        var level = doc.Add(new Level());
        var sheet = doc.Add(new ViewSheet());
        sheet.PlacedViews.Add(view.Id);
        sheet.PlacedViews.Add(level.Id);

        // The placed level id is dropped because it is not a view.
        Assert.Equal(new View[] { view }, Utils.GetSubViews(doc, sheet).ToArray());
    }

    [Fact]
    public void FileSizeIsInMegabytes()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[512 * 1024]);
        // 512 × 1024 bytes gives 0.5, so one megabyte here is 1024 × 1024 bytes.
        Assert.Equal(0.5, REUtils.FileSizeInMBUnit(path));
        File.Delete(path);
    }

    [Fact]
    public void GlobalIdsJoinLinkAndElement()
    {
        var host = new Document("host.rvt");
        var linked = new Document("a.rvt", true);
        var link = host.Add(new RevitLinkInstance(linked, Transform.Identity));
        var wall = linked.Add(new Element());

        // With no link the element's own id is returned; with a link the link's id, a slash and
        // the element's id are joined.
        Assert.Equal(wall.UniqueId, GlobalIdGenerator.GenerateGlobalUniqueId(null, wall));
        Assert.Equal(link.UniqueId + "/" + wall.UniqueId, GlobalIdGenerator.GenerateGlobalUniqueId(link, wall));
        Assert.Equal(wall.Id.IntegerValue.ToString(), GlobalIdGenerator.GenerateGlobalElementId(null, wall));
        Assert.Equal(link.Id.IntegerValue + "/" + wall.Id.IntegerValue, GlobalIdGenerator.GenerateGlobalElementId(link, wall));
        // A null element gives null.
        Assert.Null(GlobalIdGenerator.GenerateGlobalUniqueId(link, null));
    }

    [Fact]
    public void LevelPlanView()
    {
        var doc = new Document("host.rvt");
        var plan = doc.Add(new View());
        var level = doc.Add(new Level { PlanViewId = plan.Id });

        Assert.Equal(plan.Id, new LevelWrapper(level).AssociatedPlanViewId);
        Assert.Equal(ElementId.InvalidElementId, new LevelWrapper(doc.Add(new Level())).AssociatedPlanViewId);
        // InvalidElementId is returned both for a level with no plan view and for a null level.
        Assert.Equal(ElementId.InvalidElementId, new LevelWrapper(null).AssociatedPlanViewId);
    }
}
