// Stand-in for the outside native property database writer (pdb): entities with external ids,
// attributes, values and entity-attribute-value rows, with transactions; each outermost commit
// writes the whole database as readable JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace pdb
{
    /// <summary>What the add-in keeps of one linked model: its link instance's entity.</summary>
    public struct attributes_t
    {
        public long EntityId;
    }

    public class PropertyDatabaseData
    {
        [JsonIgnore] public string Path;
        [JsonIgnore] public int Depth;
        [JsonIgnore] public Dictionary<string, long> EntityIds = new Dictionary<string, long>();
        public List<string> Entities = new List<string> { null };
        public List<object> Attributes = new List<object> { null };
        public List<object> Values = new List<object>();
        public List<long[]> Rows = new List<long[]>();

        public void Write()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
            File.WriteAllText(Path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }

    public unsafe struct PropertyDatabase
    {
        public IntPtr Handle;

        public static PropertyDatabaseData Data(PropertyDatabase* db) => NativeHandle.Get<PropertyDatabaseData>(db);

        public static PropertyDatabase* Create(string path) => NativeHandle.Alloc<PropertyDatabase>(new PropertyDatabaseData { Path = path });

        public static void beginTransaction(PropertyDatabase* db) => Data(db).Depth++;

        /// <summary>Ends a transaction; the outermost one writes the file.</summary>
        public static void commitTransaction(PropertyDatabase* db)
        {
            var data = Data(db);
            data.Depth = Math.Max(0, data.Depth - 1);
            if (data.Depth == 0)
                data.Write();
        }

        /// <summary>The entity of an external id, made when it is new; ids start at 1.</summary>
        public static long AddEntity(PropertyDatabase* db, string externalId)
        {
            var data = Data(db);
            if (!data.EntityIds.TryGetValue(externalId, out long id))
            {
                id = data.Entities.Count;
                data.Entities.Add(externalId);
                data.EntityIds[externalId] = id;
            }
            return id;
        }

        /// <summary>The entity of an external id, 0 when there is none.</summary>
        public static long FindEntity(PropertyDatabase* db, string externalId) =>
            externalId != null && Data(db).EntityIds.TryGetValue(externalId, out long id) ? id : 0;

        public static long AddAttribute(PropertyDatabase* db, string category, string name, string displayName, string dataType, int flags)
        {
            var attributes = Data(db).Attributes;
            attributes.Add(new { Name = name, Category = category, DisplayName = displayName, DataType = dataType, Flags = flags });
            return attributes.Count - 1;
        }
    }

    public unsafe struct PropertyTable
    {
        public IntPtr Handle;

        public static PropertyTable* Create(PropertyDatabase* db) => NativeHandle.Alloc<PropertyTable>(PropertyDatabase.Data(db));

        /// <summary>Adds an entity-attribute-value row, storing each distinct value once.</summary>
        public static void AddValue(PropertyTable* table, long entityId, long attributeId, object value)
        {
            var data = NativeHandle.Get<PropertyDatabaseData>(table);
            int index = data.Values.IndexOf(value);
            if (index < 0)
            {
                index = data.Values.Count;
                data.Values.Add(value);
            }
            data.Rows.Add(new[] { entityId, attributeId, index });
        }

        public static void commitTransaction(PropertyTable* table)
        {
            var data = NativeHandle.Get<PropertyDatabaseData>(table);
            if (data.Depth == 0)
                data.Write();
        }
    }
}
