/*
 * Wraps a Level and reports the id of its associated plan view, falling back to InvalidElementId
 * when the level is null or no id is returned.
 */
using log4net;
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public class LevelWrapper
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(LevelWrapper));

        Level m_level; //Reference

        public LevelWrapper(Level level)
        {
            m_level = level;
        }

        public ElementId AssociatedPlanViewId
        {
            get { return m_level?.FindAssociatedPlanViewId() ?? ElementId.InvalidElementId; }
        }
    }
}
