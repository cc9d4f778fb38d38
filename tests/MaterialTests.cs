/*
 * Tests materials and textures: the appearance assets written for a realistic view, an appearance
 * override set on geometry, where SysTextureMgr finds system textures, and the library
 * configuration that MaterialLibraryManager writes. The texture tests change a key under
 * HKEY_LOCAL_MACHINE and files beside the test process, and remove them in finally blocks. They
 * therefore need rights to write both places, and nothing else using that key may run alongside
 * them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Microsoft.Win32;
using RVT2LMV;
using Xunit;
using static GeometryTests;

public class MaterialTests
{
    [Fact]
    public void StartWritesTheRealisticViewsAppearanceMaterialOnce()
    {
        var package = ExamplePackage("Realistic View.json");
        // The oak material's asset is written with its properties and, under generic_diffuse, the
        // connected bitmap asset with its texture path as given.
        var oak = package["Materials"].Single(m => (string)m["Name"] == "Wood - Oak");
        Assert.Equal(new[] { 0.6, 0.4, 0.2, 1.0 }, oak["Asset"]["Properties"]["generic_diffuse"].ToObject<double[]>());
        Assert.Equal("1/Mats/oak.jpg", (string)oak["Asset"]["Connected"]["generic_diffuse"]["Properties"]["unifiedbitmap_Bitmap"]);
        int index = package["Materials"].ToList().IndexOf(oak);
        // Table A, Table B and Chair all point at the one oak entry, so the material is written
        // once and shared by index.
        Assert.All(new[] { "Table A", "Table B", "Chair" }, name => Assert.Equal(index, (int)Node(package, name)["Fragments"][0]["Material"]));
        Assert.Null(ExamplePackage("3D View.json")["Materials"].FirstOrDefault(m => m["Asset"] != null));
    }

    [Fact]
    public void AnOverriddenAppearanceReplacesTheMaterialsOwn()
    {
        var doc = new Document("model.rvt");
        var view = doc.Add(new View3D { Name = "View", DisplayStyle = DisplayStyle.Realistic });
        var material = doc.Add(new Material { Name = "Paint", AppearanceAsset = new Asset("Paint - Red") });
        var box = ExampleModel.Box(new XYZ(0, 0, 0), new XYZ(1, 1, 1), material.Id);
        // The geometry carries its own appearance override in addition to the material's asset.
        box.AppearanceOverride = new Asset("Decal");
        doc.Add(new Element { Name = "Box" }).Geometry.Add(box);

        var package = Export(doc, view);
        // The fragment's material takes the override asset's name, and the material's own asset is
        // not written at all.
        Assert.Equal("Decal", (string)package["Materials"][(int)Node(package, "Box")["Fragments"][0]["Material"]]["Name"]);
        Assert.DoesNotContain(package["Materials"], m => (string)m["Name"] == "Paint - Red");
    }

    /// <summary>
    /// A 64-bit process writes the key into the 32-bit registry view through Wow6432Node, while a
    /// 32-bit process writes straight under Software, which registry redirection maps to that same
    /// view.
    /// </summary>
    static readonly string TextureKey = (Environment.Is64BitProcess ? @"Software\Wow6432Node" : "Software") + @"\Autodesk\ADSKTextureLibrary\1";

    /// <summary>A texture manager made afresh after the registry names the library, or none.</summary>
    static SysTextureMgr TexturesWithLibrary(string texturesFolder)
    {
        // The false argument lets the delete pass when the key is missing; the key is removed
        // every time so that no earlier LibraryPaths value remains.
        Registry.LocalMachine.DeleteSubKeyTree(TextureKey, false);
        if (texturesFolder != null)
            using (var key = Registry.LocalMachine.CreateSubKey(TextureKey))
                key.SetValue("LibraryPaths", texturesFolder);
        // Passing true lets Activator call the class's non-public constructor, so each call builds
        // a new manager after the registry has been set.
        return (SysTextureMgr)Activator.CreateInstance(typeof(SysTextureMgr), true);
    }

    [Fact]
    public void SystemTexturesAreLookedUpInTheLibraryFoldersInOrder()
    {
        string root = TempFolder();
        foreach (var folder in new[] { "3", "2", "1" })
            Directory.CreateDirectory(Path.Combine(root, "Textures", folder, "Mats"));
        Directory.CreateDirectory(Path.Combine(root, "2023", "assetlibrary_base.fbm", "1", "Mats"));
        try
        {
            var textures = TexturesWithLibrary(root + "\\Textures\\");
            string found = null;
            // The lambda captures found, so each lookUp call leaves its latest result there.
            Func<bool> lookUp = () => textures.IsSystemTextureFile("1/Mats/brick.jpg", "2023", ref found);
            Assert.False(lookUp());
            File.WriteAllText(Path.Combine(root, "2023", "assetlibrary_base.fbm", "1", "Mats", "brick.jpg"), "");
            Assert.True(lookUp());
            // The result joins root\2023\assetlibrary_base.fbm to the requested path unchanged,
            // forward slashes included.
            Assert.Equal(root + "\\2023\\assetlibrary_base.fbm\\1/Mats/brick.jpg", found);
            // Once brick.jpg is written into Textures\1, then 2, then 3, the answer comes from the
            // Textures folders ahead of the fbm file. It is given relative to Textures and names
            // the highest-numbered folder holding the file: after 1 and 2 both have it, the result
            // is 2\Mats\brick.jpg.
            foreach (var folder in new[] { "1", "2", "3" })
            {
                File.WriteAllText(Path.Combine(root, "Textures", folder, "Mats", "brick.jpg"), "");
                Assert.True(lookUp());
                Assert.Equal(folder + "\\Mats\\brick.jpg", found);
            }
            // With no LibraryPaths in the registry the lookup fails, even though the files are
            // still on disk.
            Assert.False(TexturesWithLibrary(null).IsSystemTextureFile("1/Mats/brick.jpg", "2023", ref found));
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(TextureKey, false);
        }
    }

    [Fact]
    public void ATextureBesideTheHostProgramIsFoundAtTheAdditionalPath()
    {
        string name = Guid.NewGuid() + ".jpg";
        // The file goes beside the running process's main module, under a new GUID name so it
        // cannot match a file already there.
        string beside = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), name);
        string found = null;
        Assert.False(SysTextureMgr.Instance().FileExistsAtAdditionalPath("Mats/" + name, ref found));
        File.WriteAllText(beside, "");
        try
        {
            Assert.True(SysTextureMgr.Instance().FileExistsAtAdditionalPath("Mats/" + name, ref found));
            Assert.Equal("file://" + beside.Replace("/" + name, "\\" + name), found);
            // The same name with |1 appended is not matched to that file.
            Assert.False(SysTextureMgr.Instance().FileExistsAtAdditionalPath("Mats/" + name + "|1", ref found));
        }
        finally
        {
            File.Delete(beside);
        }
    }

    [Fact]
    public void TheLibraryConfigurationIsWrittenForAFolderAndRemovedAtDispose()
    {
        // The configuration folder has a fixed name in the system temp folder, so every test run
        // on the machine shares it.
        string config = Path.Combine(Path.GetTempPath(), "revit_extractor_protein_override");
        string library = TempFolder();
        Directory.CreateDirectory(library);
        using (var manager = new MaterialLibraryManager())
        {
            // For a library folder that exists, even an empty one, Initialize writes four files,
            // named 1, 2, 2023 and 3.
            manager.Initialize(library);
            Assert.Equal(new[] { "1", "2", "2023", "3" }, Directory.GetFiles(config).Select(Path.GetFileName).OrderBy(f => f));
            // Each file holds one key = value line: the 2023 file points at the .adsklib file
            // inside the library folder, and the 2 file at its .fbm texture folder.
            Assert.Equal("LibraryPaths = " + Path.Combine(library, "assetlibrary_base.adsklib"), File.ReadAllText(Path.Combine(config, "2023")));
            Assert.Equal("TexturePath = " + Path.Combine(library, "assetlibrary_base.fbm"), File.ReadAllText(Path.Combine(config, "2")));
        }
        // Disposing the manager deletes the whole folder again.
        Assert.False(Directory.Exists(config));

        // An empty path and a path that does not exist both leave the folder unwritten.
        foreach (var folder in new[] { "", Path.Combine(library, "missing") })
            using (var manager = new MaterialLibraryManager())
            {
                manager.Initialize(folder);
                Assert.False(Directory.Exists(config));
            }
    }
}
