/*
 * Collects GeometryData entries for one symbol unique id, grouped by material key. AddGeometryData
 * appends to a per-key list that is created on first use, and Dispose empties the map.
 */
using System;
using System.Collections.Generic;

namespace RVT2LMV
{
    public class SharedSymbolData : IDisposable
    {
        string m_symbolUniqueId;
        IDictionary<int, IList<GeometryData>> m_geoData; // [materialKey, GeometryData]

        public SharedSymbolData(string symbolUniqueId)
        {
            m_symbolUniqueId = symbolUniqueId;
            m_geoData = new Dictionary<int, IList<GeometryData>>();
        }

        /// <summary>
        /// Duplicates are kept: adding the same data twice under key 5 leaves two entries in that
        /// key's list.
        /// </summary>
        public void AddGeometryData(int materialId, GeometryData meshData)
        {
            if (!m_geoData.ContainsKey(materialId))
            {
                m_geoData[materialId] = new List<GeometryData>();
            }
            m_geoData[materialId].Add(meshData);
        }

        public IDictionary<int, IList<GeometryData>> GeoData
        {
            get { return m_geoData; }
        }
        
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        virtual protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the map is cleared; the symbol unique id is left as it was.
                if (m_geoData != null)
                {
                    m_geoData.Clear();
                    (m_geoData as IDisposable)?.Dispose();
                }
            }
        }

        #endregion
    }
}
