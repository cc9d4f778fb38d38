using System;

using RVT = Autodesk.Revit.DB;

namespace RVT2LMV
{
    /// <summary>
    /// Generate UniqueId & Element Id for Host&Linked Revit Document.
    /// </summary>
    public class GlobalIdGenerator
    {
        private delegate String IdGetterDelegate(RVT.Element e);

        private static string GetUniqueId(RVT.Element e)
        {
            return e.UniqueId;
        }

        private static string GetElementId(RVT.Element e)
        {
            // Uses the integer value of the element id as decimal text.
            return string.Format("{0}", e.Id.IntegerValue);
        }

        /// <summary>
        /// A null element gives null. Without a link instance the element's own id is returned.
        /// Otherwise both ids are joined, for example link 12 and element 345 give "12/345".
        /// </summary>
        private static string GenerateId(RVT.RevitLinkInstance linkInstance, RVT.Element element, IdGetterDelegate getId)
        {
            if(element == null)
            {
                return null;
            }

            if (linkInstance == null)
            {
                return getId(element);
            }

            return string.Format("{0}/{1}", getId(linkInstance), getId(element));
        }

        /// <summary>
        /// Generate fake UniqueId string for both host and linked elements.
        /// </summary>
        public static string GenerateGlobalUniqueId(RVT.RevitLinkInstance linkInstance, RVT.Element element)
        {
            return GenerateId(linkInstance, element, GetUniqueId);
        }

        /// <summary>
        /// Generate fake ElementId string for both host and linked elements.
        /// </summary>
        public static string GenerateGlobalElementId(RVT.RevitLinkInstance linkInstance, RVT.Element element)
        {
            return GenerateId(linkInstance, element, GetElementId);
        }
    }
}
