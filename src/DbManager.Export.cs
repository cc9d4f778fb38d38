using System;
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public partial class DbManager
    {
        public long FindEntityId(string uniqueId) { throw new NotImplementedException(); }
        bool IsPropertiesAlreadyAdded(string uniqueId) { throw new NotImplementedException(); }
        void AddElementToDB(Document doc, Element elem, long parentEntId, bool isLinkPrototypeDocument) { throw new NotImplementedException(); }
        void ExportLinkedModelData(Document doc, Element elem) { throw new NotImplementedException(); }
        void ExportExtraMetadata(Document doc) { throw new NotImplementedException(); }
        void CacheNestedFamilyRelationship(Document doc) { throw new NotImplementedException(); }
        void ExportElementsFlags() { throw new NotImplementedException(); }
        void ExportParameterValue(long entId, Parameter param, DefinitionProxy defProxy, string typeName, int flags) { throw new NotImplementedException(); }
        void AddCrossLink(Document doc, ElementId elemId, long otherEntId, string name, string reverseName) { throw new NotImplementedException(); }
        public unsafe void AddViewableToElement(std.wstring* viewId, long entId) { throw new NotImplementedException(); }
    }
}
