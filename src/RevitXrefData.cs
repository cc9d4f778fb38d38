/*
 * Holds one process-wide object, created by Instance on first use. It exposes an info value typed
 * only as ValueType, a list of nested RevitXrefData, other links as string pairs, and a prepared
 * flag. The private constructor sets the flag to false.
 */
using global::System;
using global::System.Collections.Generic;
using global::Autodesk.Revit.DB;
using global::log4net;

namespace RVT2LMV
{
	public class RevitXrefData
	{
		private ValueType m_rvtInfo;

		private IList<RevitXrefData> m_rvtLinks;

		private IList<KeyValuePair<string, string>> m_OtherLinks;

		private bool m_isPreparedLinkData;

		private static RevitXrefData m_inst;

		private static readonly ILog Log = LogManager.GetLogger(typeof(RevitXrefData));

		public bool IsPreparedLinkData
		{
			get
			{
				return m_isPreparedLinkData;
			}
		}

		public ValueType RvtInfo
		{
			get
			{
				return m_rvtInfo;
			}
		}

		public IList<RevitXrefData> RvtLinks
		{
			get
			{
				return m_rvtLinks;
			}
		}

		public IList<KeyValuePair<string, string>> OtherLinks
		{
			get
			{
				return m_OtherLinks;
			}
		}

		private RevitXrefData()
		{
			m_isPreparedLinkData = false;
		}

		/// <summary>
		/// Creates the object on the first call and returns that same object on every later call.
		/// </summary>
		public static RevitXrefData Instance()
		{
			if (m_inst == null)
			{
				m_inst = new RevitXrefData();
			}
			return m_inst;
		}
	}

}
