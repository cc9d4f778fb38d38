/*
 * Holds the per-material triangle meshes and polyline point lists for one symbol unique id. Both
 * maps are settable, so callers can swap in whole dictionaries, and Dispose clears them.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using ExtractorToolkitInterop;

namespace RVT2LMV
{
    public class SymbolGeometry : IDisposable
    {
        readonly string _symbolUniqueId;
        IDictionary<uint, TriMesh> _geometry;
        IDictionary<uint, IList<IList<XYZ>>> _curvesList;

        public SymbolGeometry(string symbolUniqueId)
        {
            _symbolUniqueId = symbolUniqueId;
            _geometry = new Dictionary<uint, TriMesh>();
            _curvesList = new Dictionary<uint, IList<IList<XYZ>>>();
        }

        public IDictionary<uint, TriMesh> Geometry
        {
            get { return _geometry; }
            set { _geometry = value; }
        }

        public IDictionary<uint, IList<IList<XYZ>>> CurvesList
        {
            get { return _curvesList; }
            set { _curvesList = value; }
        }

        /// <summary>
        /// A sentinel equal to the invalid element id's integer value, the same value
        /// InstanceGeometry starts its SymbolId with.
        /// </summary>
        public static int InvalidSymbolId
        {
            get { return ElementId.InvalidElementId.IntegerValue; }
        }
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        virtual protected void Dispose(Boolean disposing)
        {
            // Only the two maps are cleared, and the readonly unique id stays.
            if (disposing)
            {
                if (_geometry != null)
                {
                    _geometry.Clear();
                    (_geometry as IDisposable)?.Dispose();
                }
                if (_curvesList != null)
                {
                    _curvesList.Clear();
                    (_curvesList as IDisposable)?.Dispose();
                }
            }
        }

        #endregion
    }
}
