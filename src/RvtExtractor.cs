using System.Collections.Generic;
using Autodesk.Revit.DB;
using log4net;

namespace RVT2LMV
{
    /// <summary>
    /// The add-in's start: the host calls Export with its open model.
    /// </summary>
    public static class RvtExtractor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RvtExtractor));

        /// <summary>
        /// Writes one viewable package per 3D view that is not a template into the output folder,
        /// and returns the paths of the files written. The first such view is the master view.
        /// </summary>
        public static IList<string> Export(Document doc, string outputFolder, string systemMaterialLibraryFolder = null)
        {
            var written = new List<string>();
            bool isMasterView = true;
            using (var collector = new FilteredElementCollector(doc))
            {
                foreach (Element elem in collector.OfClass(typeof(View3D)))
                {
                    View3D view = (View3D)elem;
                    if (view.IsTemplate)
                        continue;
                    using (var exporter = new RevitExporter(doc, view, outputFolder, isMasterView))
                    {
                        new CustomExporter(doc, exporter).Export(view);
                        foreach (var message in exporter.Messages)
                            Log.Warn(message);
                        written.Add(exporter.PackagePath);
                    }
                    isMasterView = false;
                }
            }
            return written;
        }
    }
}
