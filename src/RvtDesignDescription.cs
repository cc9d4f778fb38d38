/*
 * Keeps a Revit file path, a map from file names to URNs and a design description path, all passed
 * to the constructor. GetFileURN looks a name up in the map and returns null when the key is
 * absent.
 */
using global::System;
using global::System.Collections.Generic;
using global::Autodesk.Revit.DB;

namespace RVT2LMV
{
	public class RvtDesignDescription
	{
		private string m_rvtPath;

		private Dictionary<string, string> m_xrefMap;

		private string m_designDesPath;

		public RvtDesignDescription(string rvtPath, Dictionary<string, string> xrefMap, string designDesFilePath)
		{
			m_rvtPath = rvtPath;
			m_xrefMap = xrefMap;
			m_designDesPath = designDesFilePath;
		}

		private string GetFileURN(string fileName)
		{
			if (m_xrefMap.ContainsKey(fileName))
			{
				return m_xrefMap[fileName];
			}
			return null;
		}
	}

}
