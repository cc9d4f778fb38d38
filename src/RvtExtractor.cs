using System.Collections.Generic;
using System.IO;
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
        /// Opens the material library, over the system library folder when one is given. Writes
        /// the property database of the model and its linked models, and one viewable package per
        /// 3D view that is not a template, into the output folder; returns the paths of the files
        /// written. The first such view is the master view.
        /// </summary>
        public static IList<string> Export(Document doc, string outputFolder, string systemMaterialLibraryFolder = null)
        {
            var written = new List<string>();
            bool isMasterView = true;
            using (var libraryManager = new MaterialLibraryManager())
            using (var dbManager = new DbManager(doc, Path.Combine(outputFolder, "properties.json")))
            using (var collector = new FilteredElementCollector(doc))
            {
                libraryManager.Initialize(systemMaterialLibraryFolder);
                PropDbHospice.Instance().AddDbManager(doc, dbManager);
                try
                {
                    dbManager.Export();
                    Log.Info(dbManager.GetMetricsReport());
                    written.Add(dbManager.DBPath);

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
                finally
                {
                    PropDbHospice.Instance().RemoveDbManager(doc);
                }
            }
            return written;
        }
    }
}
