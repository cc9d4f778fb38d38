/*
 * Keeps one process-wide registry, created on first use, that maps each Revit document to its
 * DbManager. Adding a second manager for the same document throws, as Dictionary.Add does, and
 * looking up an unknown document returns null. Removing an entry does not dispose the manager.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    public class PropDbHospice
    {
        static PropDbHospice m_inst;
        Dictionary<Autodesk.Revit.DB.Document, DbManager> m_dbHospice;

        public void AddDbManager(Autodesk.Revit.DB.Document doc, DbManager db)
        {
            m_dbHospice.Add(doc, db);
        }

        /// <summary>
        /// The document has no manager afterwards.
        /// </summary>
        public void RemoveDbManager(Autodesk.Revit.DB.Document doc)
        {
            m_dbHospice.Remove(doc);
        }

        public DbManager GetDbManager(Autodesk.Revit.DB.Document doc)
        {
            DbManager db = null;
            m_dbHospice.TryGetValue(doc, out db);
            return db;
        }

        public static PropDbHospice Instance()
        {
            if (m_inst == null)
                m_inst = new PropDbHospice();
            return m_inst;
        }

        private PropDbHospice()
        {
            m_dbHospice = new Dictionary<Autodesk.Revit.DB.Document, DbManager>();
        }
    }
}
