// Stand-in for the outside native toolkit's managed side: ExtractorToolkitInterop's value types,
// the std containers the add-in holds by pointer, and the helpers NativeHelpers, UnsafeBuffer,
// StdExtensions and Module1. A pointer target is a small struct whose only field is a handle to
// a managed object (NativeHandle).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;

/// <summary>Allocates the small native structs and ties each to the managed object it stands for.</summary>
public static unsafe class NativeHandle
{
    public static T* Alloc<T>(object target) where T : unmanaged
    {
        var pointer = (T*)Marshal.AllocHGlobal(Math.Max(sizeof(T), IntPtr.Size));
        *(IntPtr*)pointer = GCHandle.ToIntPtr(GCHandle.Alloc(target));
        return pointer;
    }

    public static T Get<T>(void* pointer) => (T)GCHandle.FromIntPtr(*(IntPtr*)pointer).Target;

    public static void Free(void* pointer)
    {
        if (pointer == null)
            return;
        GCHandle.FromIntPtr(*(IntPtr*)pointer).Free();
        Marshal.FreeHGlobal((IntPtr)pointer);
    }
}

namespace ExtractorToolkitInterop
{
    public class Color
    {
        public Color(float red, float green, float blue, float alpha) { Red = red; Green = green; Blue = blue; Alpha = alpha; }
        public float Red { get; }
        public float Green { get; }
        public float Blue { get; }
        public float Alpha { get; }
    }

    public class Float3
    {
        private readonly float[] m_values = new float[3];
        public void Set(float x, float y, float z) { m_values[0] = x; m_values[1] = y; m_values[2] = z; }
        public float Get(int index) => m_values[index];
    }

    public struct Int3
    {
        public Int3(int x, int y, int z) { X = x; Y = y; Z = z; }
        public int X, Y, Z;
    }

    public struct Double3
    {
        public Double3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X, Y, Z;
    }

    public struct UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U, V;
    }

    public class CameraInformation
    {
        public float TargetDistance { get; set; }
        public float FOV { get; set; }
        public bool IsPerspective { get; set; }
        public float AspectRatio { get; set; }
        public float OrthoHeight { get; set; }
        public Float3 CameraPosition { get; } = new Float3();
        public Float3 ForwardDirection { get; } = new Float3();
        public Float3 UpDirection { get; } = new Float3();
    }
}

namespace std
{
    /// <summary>A map keyed by text; the managed side is a Dictionary.</summary>
    public unsafe struct map<K, V>
    {
        public IntPtr Handle;
        public static map<K, V>* Create() => NativeHandle.Alloc<map<K, V>>(new Dictionary<string, V>());
        public static Dictionary<string, V> Items(map<K, V>* map) => NativeHandle.Get<Dictionary<string, V>>(map);
    }

    public class WString { }

    public unsafe struct wstring
    {
        public IntPtr Handle;
        public static wstring* Create(string value) => NativeHandle.Alloc<wstring>(value);
        public static string Value(wstring* text) => NativeHandle.Get<string>(text);
    }

    /// <summary>A stack of tree-node pointers, each kept in a cell of its own.</summary>
    public unsafe struct NodeStack
    {
        public IntPtr Handle;
        public static NodeStack* Create() => NativeHandle.Alloc<NodeStack>(new Stack<IntPtr>());
        public static void Release(NodeStack* stack)
        {
            if (stack == null) return;
            foreach (var cell in NativeHandle.Get<Stack<IntPtr>>(stack)) Marshal.FreeHGlobal(cell);
            NativeHandle.Free(stack);
        }
    }

    /// <summary>A set of cached asset-instance pointers, keyed by asset name.</summary>
    public unsafe struct ee
    {
        public IntPtr Handle;
        public static ee* Create() => NativeHandle.Alloc<ee>(new Dictionary<string, IntPtr>());
        public static Dictionary<string, IntPtr> Items(ee* set) => NativeHandle.Get<Dictionary<string, IntPtr>>(set);
    }
}

public static unsafe class NativeHelpers
{
    /// <summary>The cell of the top entry: a 64-bit value holding the node pointer.</summary>
    public static void* GetStackTop(std.NodeStack* stack) => (void*)NativeHandle.Get<Stack<IntPtr>>(stack).Peek();

    public static void PushStack(std.NodeStack* stack, autodesk.cloudplatform.package.InstanceTreeNode* node)
    {
        var cell = (long*)Marshal.AllocHGlobal(sizeof(long));
        *cell = (long)node;
        NativeHandle.Get<Stack<IntPtr>>(stack).Push((IntPtr)cell);
    }

    public static void PopStack(std.NodeStack* stack) => Marshal.FreeHGlobal(NativeHandle.Get<Stack<IntPtr>>(stack).Pop());

    public static void SetNodeDbId(autodesk.cloudplatform.package.InstanceTreeNode* node, ulong dbId) =>
        autodesk.cloudplatform.package.InstanceTreeNode.Data(node).DbId = (long)dbId;

    /// <summary>Grows the box by the amount on every side.</summary>
    public static void ExpandBoundingBox(BoundingBoxXYZ box, double amount)
    {
        var delta = new XYZ(amount, amount, amount);
        box.Min -= delta;
        box.Max += delta;
    }
}

public static unsafe class UnsafeBuffer
{
    public static void @delete(byte* buffer, int size) => NativeHandle.Free(buffer);
}

public static unsafe class StdExtensions
{
    public static void clear<K, V>(std.map<K, V>* map) => std.map<K, V>.Items(map).Clear();

    public static class map
    {
        public static void clear<K, V>(std.map<K, V>* map, std.map<K, V>* root) => std.map<K, V>.Items(map).Clear();
    }
}

public static unsafe class Module1
{
    /// <summary>Empties the asset cache.</summary>
    public static void yo(std.ee* set) => std.ee.Items(set).Clear();

    public static void delete(std.ee* set, long size) => NativeHandle.Free(set);
}
