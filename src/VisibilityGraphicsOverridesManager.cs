using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVT2LMV
{
    /// <summary>
    /// The colour and transparency overrides a view gives each element, through its category or
    /// the element itself.
    /// </summary>
    public class VisibilityGraphicsOverridesManager : IDisposable
    {
        private readonly Document m_doc;
        private readonly View m_view;
        private Dictionary<ElementId, ColorSettings> m_elementSettings;

        public VisibilityGraphicsOverridesManager(Document doc, View view)
        {
            m_doc = doc;
            m_view = view;
        }

        /// <summary>
        /// Reads the view's overrides of every element's category and of the element itself; the
        /// element's own are merged over its category's.
        /// </summary>
        public void Setup()
        {
            m_elementSettings = new Dictionary<ElementId, ColorSettings>();
            using (var collector = new FilteredElementCollector(m_doc))
            {
                foreach (Element elem in collector)
                {
                    ColorSettings settings = null;
                    if (elem.Category != null)
                        ColorSettings.ReadFromOverrideGraphicSettings(m_view.GetCategoryOverrides(elem.Category.Id), out settings);
                    if (ColorSettings.ReadFromOverrideGraphicSettings(m_view.GetElementOverrides(elem.Id), out ColorSettings own))
                    {
                        if (settings is null)
                            settings = own;
                        else
                        {
                            settings = new ColorSettings(settings.GetColor(), settings.GetTransparency());
                            settings.Merge(own);
                        }
                    }
                    if (!(settings is null))
                        m_elementSettings[elem.Id] = settings;
                }
            }
        }

        /// <summary>
        /// The overrides of the element of the given document, or null when the view gives it none;
        /// the view's overrides apply only to elements of the view's own document.
        /// </summary>
        public ColorSettings GetColorSettings(Document doc, ElementId elemId)
        {
            return doc == m_doc && m_elementSettings != null && m_elementSettings.TryGetValue(elemId, out ColorSettings settings) ? settings : null;
        }

        public void Dispose()
        {
            m_elementSettings = null;
        }
    }
}
