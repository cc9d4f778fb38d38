/*
 * Pairs a geometry name with a bounding box given as two Float3 points; the constructor sets both
 * once, and the properties only read them.
 */
using System;
using System.Collections.Generic;
using ExtractorToolkitInterop;

using RVT = Autodesk.Revit.DB;

namespace RVT2LMV
{
    public class GeometryData
    {
        String m_geoName;
        KeyValuePair<Float3, Float3> m_boundingbox;

        public GeometryData(String name, KeyValuePair<Float3, Float3> boundingbox)
        {
            m_geoName = name;
            m_boundingbox = boundingbox;
        }

        public String Name
        {
            get
            {
                return m_geoName;
            }
        }

        public KeyValuePair<Float3, Float3> BoundingBox
        {
            get
            {
                return m_boundingbox;
            }
        }
    }
}
