/*
 * Offers Revit helpers through one lazily created shared instance. They cover GUID text matching,
 * finding the pressure-drop server named by a duct or pipe fitting loss parameter, reading element
 * parameters, walking linked models recursively and collecting views placed on a sheet.
 * GetLinkedDocuments builds on GetLinkInstances, which descends into each loaded link's own links.
 * The regex used by IsGuid is built in the private constructor, so callers get a working object
 * through Instance.
 */
using global::System;
using global::System.Linq;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Text;
using global::System.IO;
using global::System.Runtime.InteropServices;
using global::System.Text.RegularExpressions;
using global::Autodesk.Revit.DB;
using global::Autodesk.Revit.DB.ExternalService;

namespace RVT2LMV.RvtExtractorUtils
{
	public class REUtils
	{
		private static REUtils s_inst;

		private Regex m_guidReg;

		public static REUtils Instance()
		{
			if (s_inst == null)
			{
				s_inst = new REUtils();
			}
			return s_inst;
		}

		/// <summary>
		/// The anchored pattern accepts only the hyphenated 8-4-4-4-12 hex form, so a GUID wrapped
		/// in braces returns false.
		/// </summary>
		public bool IsGuid(string str)
		{
			return m_guidReg.Match(str).Success;
		}

		/// <summary>
		/// Only the two fitting loss server parameters map to a service. Any other bip leaves the
		/// id null, and the method returns null without parsing the string. If a service is found,
		/// Guid.Parse throws FormatException when externalServerId is not GUID text.
		/// </summary>
		public IExternalServer GetExternalServer(string externalServerId, BuiltInParameter bip)
		{
			ExternalServiceId externalServiceId = null;
			if (bip == BuiltInParameter.RBS_DUCT_FITTING_LOSS_METHOD_SERVER_PARAM)
			{
				externalServiceId = ExternalServices.BuiltInExternalServices.DuctFittingAndAccessoryPressureDropService;
			}
			else if (bip == BuiltInParameter.RBS_PIPE_FITTING_LOSS_METHOD_SERVER_PARAM)
			{
				externalServiceId = ExternalServices.BuiltInExternalServices.PipeFittingAndAccessoryPressureDropService;
			}
			ExternalService service;
			IExternalServer result = null;
			if (externalServiceId != null && (service = ExternalServiceRegistry.GetService(externalServiceId)) != null)
			{
				Guid guid = Guid.Parse(externalServerId);
				result = service.GetServer(guid);
			}
			return result;
		}

		public Parameter LookupParameter(Element elem, string paramName)
		{
			return elem.LookupParameter(paramName);
		}

		public IList<Parameter> GetParameters(Element elem, bool extendedParameters)
		{
			// Returns null, not an empty list, when elem is null. With false the result is Revit's
			// ordered parameter list; with true it is every parameter in the element's Parameters
			// set.
			List<Parameter> result = null;
			if (elem != null)
			{
				if (!extendedParameters)
				{
					result = new List<Parameter>(elem.GetOrderedParameters());
				}
				else
				{
					result = new List<Parameter>(from Parameter p in elem.Parameters
						select p);
				}
			}
			return result;
		}

		public Parameter GetFamilyParameter(Element elem)
		{
			return elem.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM);
		}

		public List<RevitLinkInstance> GetLinkInstances(Document hostDoc)
		{
			List<RevitLinkInstance> list = new List<RevitLinkInstance>();
			// Only links whose document is loaded, meaning GetLinkDocument returns non-null, are
			// listed. The recursive call places each such link's own links right after it. For
			// example, a host with link A, which itself contains link B, gives [A, B].
			FilteredElementIterator filteredElementIterator = new FilteredElementCollector(hostDoc).WherePasses(new ElementClassFilter(typeof(RevitLinkInstance))).GetElementIterator();
			while (filteredElementIterator.MoveNext())
			{
				if (filteredElementIterator.Current is RevitLinkInstance revitLinkInstance)
				{
					Document linkDocument = revitLinkInstance.GetLinkDocument();
					if (linkDocument != null)
					{
						list.Add(revitLinkInstance);
						list.AddRange(GetLinkInstances(linkDocument));
					}
				}
			}
			return list;
		}

		public List<Document> GetLinkedDocuments(Document hostDoc)
		{
			// A file linked several times yields several instances sharing one document. The
			// Contains check keeps each document once, in first-seen order.
			List<RevitLinkInstance> linkInstances = GetLinkInstances(hostDoc);
			List<Document> list = new List<Document>();
			foreach (RevitLinkInstance item in linkInstances)
			{
				Document linkDocument = item.GetLinkDocument();
				if (!list.Contains(linkDocument))
				{
					list.Add(linkDocument);
				}
			}
			return list;
		}

		public ViewSet GetSubViews(Document doc, ViewSheet sheet)
		{
			// Placed ids that do not resolve to a View in doc are skipped.
			ISet<ElementId> allPlacedViews = sheet.GetAllPlacedViews();
			ViewSet viewSet = new ViewSet();
			foreach (ElementId item in allPlacedViews)
			{
				if (doc.GetElement(item) is View view)
				{
					viewSet.Insert(view);
				}
			}
			return viewSet;
		}

		public static double FileSizeInMBUnit(string filePath)
		{
			// Divides the byte length by 1024 squared, so 5,242,880 bytes gives 5.0.
			// FileInfo.Length throws if the file does not exist.
			return new FileInfo(filePath).Length / Math.Pow(1024.0, 2.0);
		}

		/// <summary>
		/// Uses the same mapping as GetExternalServer and returns null for any other parameter.
		/// </summary>
		public static ExternalServiceId getExternalServiceIdForBuiltInParameter(BuiltInParameter bip)
		{
			if (bip == BuiltInParameter.RBS_DUCT_FITTING_LOSS_METHOD_SERVER_PARAM)
			{
				return ExternalServices.BuiltInExternalServices.DuctFittingAndAccessoryPressureDropService;
			}
			if (bip == BuiltInParameter.RBS_PIPE_FITTING_LOSS_METHOD_SERVER_PARAM)
			{
				return ExternalServices.BuiltInExternalServices.PipeFittingAndAccessoryPressureDropService;
			}
			return null;
		}

		private REUtils()
		{
			string pattern = "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$";
			m_guidReg = new Regex(pattern);
		}
	}
}
