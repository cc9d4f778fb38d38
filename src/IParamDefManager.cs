using Autodesk.Revit.DB;

namespace RVT2LMV
{
    /// <summary>
    /// Looks up parameter definitions and their names, caching them per parameter id.
    /// </summary>
    public interface IParamDefManager
    {
        void Clear();
        DefinitionProxy GetParamDef(Parameter param);
        string GetEnglishName(ElementId paramId, DefinitionProxy defProxy);
        string GetLocalizedName(ElementId paramId, DefinitionProxy defProxy);
        string GetGroupName(ElementId paramId, DefinitionProxy defProxy);
    }
}
