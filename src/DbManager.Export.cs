using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.RevitExtractor.Data;
using pdb;

namespace RVT2LMV
{
    public partial class DbManager
    {
        /// <summary>
        /// A manager writing the properties of the document and its linked models into the
        /// database at the path.
        /// </summary>
        public unsafe DbManager(Document doc, string dbPath)
        {
            m_doc = doc;
            m_dbPath = dbPath;
            m_rvtPath = doc.PathName;
            m_units = doc.GetUnits();
            m_pDB = PropertyDatabase.Create(dbPath);
            m_pTable = PropertyTable.Create(m_pDB);
            m_elemCategoryTb = std.map<std.WString, long>.Create();
            m_famNameTb = std.map<std.WString, long>.Create();
            m_propKeyMap = std.map<std.WString, long>.Create();
            m_linkedDocMap = std.map<std.WString, attributes_t>.Create();
            m_elementFlagMap = std.map<std.WString, long>.Create();
            m_linkedDocs = new List<RevitLinkInstance>();
            m_linkedDocInfo = new List<ModelInformation>();
            m_childParentMap = new Dictionary<ElementId, ElementId>();
            m_paramDefManager = new ParamDefManager();
            m_reInst = RvtExtractorUtils.REUtils.Instance();
        }

        /// <summary>
        /// Exports the host model, then the elements of every linked model under
        /// "linkUniqueId/elementUniqueId" ids, with one ModelInformation per linked model.
        /// </summary>
        public unsafe void Export()
        {
            BeginTransaction();
            ExportDataFromDoc(m_doc);
            foreach (RevitLinkInstance link in m_reInst.GetLinkInstances(m_doc))
            {
                Document linkDoc = link.GetLinkDocument();
                m_linkedDocs.Add(link);
                m_linkedDocInfo.Add(new ModelInformation(link.UniqueId, linkDoc.PathName));
                std.map<std.WString, attributes_t>.Items(m_linkedDocMap)[link.UniqueId] = new attributes_t { EntityId = FindEntityId(link.UniqueId) };
                m_RevitLinkInstance = link;
                ExportLinkedModelData(linkDoc);
            }
            m_RevitLinkInstance = null;
            foreach (var category in std.map<std.WString, long>.Items(m_elemCategoryTb))
                Log.InfoFormat("Category {0}: {1} elements", category.Key, category.Value);
            foreach (var family in std.map<std.WString, long>.Items(m_famNameTb))
                Log.InfoFormat("Family {0}: {1} elements", family.Key, family.Value);
            CommitTransaction();
        }

        /// <summary>
        /// The entity stored under the unique id, 0 when none.
        /// </summary>
        public unsafe long FindEntityId(string uniqueId)
        {
            return PropertyDatabase.FindEntity(m_pDB, uniqueId);
        }

        bool IsPropertiesAlreadyAdded(string uniqueId)
        {
            return FindEntityId(uniqueId) != 0;
        }

        /// <summary>
        /// The element's entity with its name, category, family and type, its parent when
        /// non-zero, and its parameters.
        /// </summary>
        unsafe void AddElementToDB(Document doc, Element elem, long parentEntId, bool isLinkPrototypeDocument)
        {
            string uniqueId = GetElementUniqueId(elem);
            if (IsPropertiesAlreadyAdded(uniqueId))
                return;

            long entId = PropertyDatabase.AddEntity(m_pDB, uniqueId);
            ElementType type = elem as ElementType ?? doc.GetElement(elem.GetTypeId()) as ElementType;
            if (elem is ElementType)
            {
                m_counterElementType++;
                std.map<std.WString, long>.Items(m_elementFlagMap)[uniqueId] = 1;
            }
            else
                m_counterElement++;

            AddValue(entId, "__name__", "name", elem.Name);
            if (elem.Category != null)
            {
                AddValue(entId, "__category__", "Category", elem.Category.Name);
                Count(m_elemCategoryTb, elem.Category.Name);
            }
            string famName = type?.FamilyName;
            if (string.IsNullOrEmpty(famName))
                SetFamNameForSpecialCase(ref famName, elem);
            AddValue(entId, "Other", "Family", famName);
            Count(m_famNameTb, famName);
            if (type != null)
                AddValue(entId, "Other", "Type", type.Name);
            if (parentEntId != 0)
            {
                AddValue(entId, "__parent__", "parent", parentEntId);
                m_counterRelationship++;
            }

            IList<Parameter> parameters = m_reInst.GetParameters(elem, m_extendedProperties);
            ExportProperties(entId, type?.Name, parameters.Select(p => new KeyValuePair<Parameter, int>(p, GetParameterFlags(p))).ToList());
        }

        private unsafe void Count(std.map<std.WString, long>* table, string name)
        {
            var items = std.map<std.WString, long>.Items(table);
            items[name] = items.TryGetValue(name, out long count) ? count + 1 : 1;
        }

        /// <summary>
        /// Adds a value under the attribute of that category, name and flags, made on first use.
        /// </summary>
        private unsafe void AddValue(long entId, string category, string name, object value, string displayName = null, int flags = 0)
        {
            var keys = std.map<std.WString, long>.Items(m_propKeyMap);
            string key = category + "/" + name + "/" + flags;
            if (!keys.TryGetValue(key, out long attrId))
            {
                string dataType = value is string ? "String" : value is int ? "Integer" : "DbKey";
                attrId = PropertyDatabase.AddAttribute(m_pDB, category, name, displayName ?? name, dataType, flags);
                keys[key] = attrId;
            }
            PropertyTable.AddValue(m_pTable, entId, attrId, value);
        }

        /// <summary>
        /// Each element of a linked model under the current link instance.
        /// </summary>
        void ExportLinkedModelData(Document doc, Element elem)
        {
            if (m_RevitLinkInstance != null)
                AddElementToDB(doc, elem, false);
        }

        /// <summary>
        /// The document's root entity.
        /// </summary>
        unsafe void ExportExtraMetadata(Document doc)
        {
            m_rootEntId = PropertyDatabase.AddEntity(m_pDB, doc.PathName);
            AddValue(m_rootEntId, "__name__", "name", Path.GetFileName(doc.PathName));
        }

        /// <summary>
        /// Maps each nested family instance of the document to its super component.
        /// </summary>
        void CacheNestedFamilyRelationship(Document doc)
        {
            m_childParentMap.Clear();
            using (var collector = new FilteredElementCollector(doc))
            {
                foreach (Element elem in collector.OfClass(typeof(FamilyInstance)))
                {
                    Element parent = ((FamilyInstance)elem).SuperComponent;
                    if (parent != null)
                        m_childParentMap[elem.Id] = parent.Id;
                }
            }
        }

        /// <summary>
        /// Writes the flags gathered for the elements (1 marks an element type).
        /// </summary>
        unsafe void ExportElementsFlags()
        {
            var flags = std.map<std.WString, long>.Items(m_elementFlagMap);
            foreach (var item in flags)
            {
                long entId = FindEntityId(item.Key);
                if (entId != 0)
                    AddValue(entId, "__internal__", "flags", (int)item.Value);
            }
            flags.Clear();
        }

        /// <summary>
        /// The value by storage type, under the parameter's group with its English and localized
        /// names. A parameter without a definition is skipped.
        /// </summary>
        void ExportParameterValue(long entId, Parameter param, DefinitionProxy defProxy, string typeName, int flags)
        {
            if (defProxy == null)
                return;
            object value;
            switch (param.StorageType)
            {
                case StorageType.Integer: value = param.AsInteger(); break;
                case StorageType.String: value = param.AsString(); break;
                case StorageType.Double:
                case StorageType.ElementId: value = param.AsValueString(); break;
                default: return;
            }
            if (value == null)
                return;
            AddValue(entId, GetGroupName(param.Id, defProxy), GetEnglishName(param.Id, defProxy), value, GetLocalizedName(param.Id, defProxy), flags);
            m_counterParameter++;
        }

        /// <summary>
        /// Links the element's entity and the other entity both ways under the two names.
        /// </summary>
        void AddCrossLink(Document doc, ElementId elemId, long otherEntId, string name, string reverseName)
        {
            long entId = FindEntityId(doc.GetElement(elemId)?.UniqueId);
            if (entId == 0)
                return;
            AddValue(entId, "Relationships", name, otherEntId);
            AddValue(otherEntId, "Relationships", reverseName, entId);
            m_counterRelationship++;
        }

        /// <summary>
        /// Records that the entity is visible in the view.
        /// </summary>
        public unsafe void AddViewableToElement(std.wstring* viewId, long entId)
        {
            AddValue(entId, "__viewable_in__", "viewable_in", std.wstring.Value(viewId));
        }
    }
}
