// Stand-in for the outside native viewable-package writer (autodesk.cloudplatform.package): an
// instance tree of nodes with fragments, meshes, line sets, materials, camera, scene box and
// units, saved as readable JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExtractorToolkitInterop;
using Newtonsoft.Json;

namespace autodesk.cloudplatform.package
{
    public class TreeNodeData
    {
        public string Name;
        public long DbId;
        public double[] Transform;
        public List<FragmentData> Fragments = new List<FragmentData>();
        public List<TreeNodeData> Children = new List<TreeNodeData>();
    }

    public class FragmentData
    {
        public string Geometry;
        public int Material;
        public double[] Transform;
        public float[] BoxMin, BoxMax;
    }

    public class PackageData
    {
        [JsonIgnore] public string Path;
        [JsonIgnore] public List<IntPtr> Nodes = new List<IntPtr>();
        public string Units;
        public object Camera;
        public float[] SceneBoxMin, SceneBoxMax;
        public List<object> Materials = new List<object>();
        public Dictionary<string, object> Geometries = new Dictionary<string, object>();
        public TreeNodeData Root = new TreeNodeData { Name = "root" };
    }

    public unsafe struct InstanceTreeNode
    {
        public IntPtr Handle;

        public static TreeNodeData Data(InstanceTreeNode* node) => NativeHandle.Get<TreeNodeData>(node);

        /// <summary>Adds a child node with its transform (12 numbers, the basis columns then the origin; null for none).</summary>
        public static InstanceTreeNode* AddChild(Package* package, InstanceTreeNode* parent, string name, double[] transform)
        {
            var child = new TreeNodeData { Name = name, Transform = transform };
            Data(parent).Children.Add(child);
            var pointer = NativeHandle.Alloc<InstanceTreeNode>(child);
            Package.Data(package).Nodes.Add((IntPtr)pointer);
            return pointer;
        }

        public static void AddFragment(InstanceTreeNode* node, string geometry, int material, double[] transform, Float3 min, Float3 max)
        {
            Data(node).Fragments.Add(new FragmentData
            {
                Geometry = geometry, Material = material, Transform = transform,
                BoxMin = new[] { min.Get(0), min.Get(1), min.Get(2) }, BoxMax = new[] { max.Get(0), max.Get(1), max.Get(2) },
            });
        }
    }

    public unsafe struct Package
    {
        public IntPtr Handle;

        public static PackageData Data(Package* package) => NativeHandle.Get<PackageData>(package);

        public static Package* Create(string path)
        {
            var data = new PackageData { Path = path };
            var package = NativeHandle.Alloc<Package>(data);
            data.Nodes.Add((IntPtr)NativeHandle.Alloc<InstanceTreeNode>(data.Root));
            return package;
        }

        public static InstanceTreeNode* GetRoot(Package* package) => (InstanceTreeNode*)Data(package).Nodes[0];

        /// <summary>Stores a triangle mesh and returns its name.</summary>
        public static string AddMesh(Package* package, IList<Double3> vertices, IList<Double3> normals, IList<UV> uvs, IList<Int3> triangles)
        {
            var data = Data(package);
            string name = "mesh" + data.Geometries.Count;
            data.Geometries[name] = new
            {
                Vertices = vertices.Select(v => new[] { v.X, v.Y, v.Z }),
                Normals = normals.Select(v => new[] { v.X, v.Y, v.Z }),
                Uvs = uvs.Select(v => new[] { v.U, v.V }),
                Triangles = triangles.Select(t => new[] { t.X, t.Y, t.Z }),
            };
            return name;
        }

        /// <summary>Stores polylines as one line set and returns its name.</summary>
        public static string AddLines(Package* package, IEnumerable<IList<Double3>> polylines)
        {
            var data = Data(package);
            string name = "lines" + data.Geometries.Count;
            data.Geometries[name] = new { Polylines = polylines.Select(l => l.Select(v => new[] { v.X, v.Y, v.Z })) };
            return name;
        }

        /// <summary>Adds a material of one colour and returns its index.</summary>
        public static int AddSimpleMaterial(Package* package, string name, Color color)
        {
            var materials = Data(package).Materials;
            materials.Add(new { Name = name, Color = new[] { color.Red, color.Green, color.Blue, color.Alpha } });
            return materials.Count - 1;
        }

        /// <summary>Adds a material described by an asset instance and returns its index.</summary>
        public static int AddAssetMaterial(Package* package, string name, autodesk.platform.assets.IAssetInstance* asset)
        {
            var materials = Data(package).Materials;
            materials.Add(new { Name = name, Asset = autodesk.platform.assets.IAssetInstance.Data(asset) });
            return materials.Count - 1;
        }

        public static void SetCamera(Package* package, CameraInformation camera)
        {
            Func<Float3, float[]> values = f => new[] { f.Get(0), f.Get(1), f.Get(2) };
            Data(package).Camera = new
            {
                Position = values(camera.CameraPosition), Forward = values(camera.ForwardDirection), Up = values(camera.UpDirection),
                camera.IsPerspective, camera.FOV, camera.AspectRatio, camera.TargetDistance, camera.OrthoHeight,
            };
        }

        public static void SetSceneBox(Package* package, Float3 min, Float3 max)
        {
            Data(package).SceneBoxMin = new[] { min.Get(0), min.Get(1), min.Get(2) };
            Data(package).SceneBoxMax = new[] { max.Get(0), max.Get(1), max.Get(2) };
        }

        public static void SetUnits(Package* package, string units) => Data(package).Units = units;

        public static void Save(Package* package)
        {
            var data = Data(package);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(data.Path)));
            File.WriteAllText(data.Path, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        /// <summary>Frees the package and every node it handed out.</summary>
        public static void Release(Package* package)
        {
            if (package == null)
                return;
            foreach (var node in Data(package).Nodes)
                NativeHandle.Free((void*)node);
            NativeHandle.Free(package);
        }
    }
}
