/*
 * Writes the elements and parameters of a Revit document into a native property database reached
 * through raw pointers, and keeps native string-keyed maps as lookup tables during the export.
 * ExportDataFromDoc clears parameter definitions, exports extra metadata and caches nested-family
 * parents. It then calls Export_invert, which walks every element, adding parents of nested family
 * children before the children, and afterwards writes nested-family cross links and element flags.
 * Counters updated along the way feed GetMetricsReport. Dispose commits pending transactions,
 * frees the native table, database and maps, and disposes the link instances and the parameter
 * definition manager.
 */
using System;
using System.Collections.Generic;

using RVT = Autodesk.Revit.DB;

using pdb;

using Autodesk.ExtractorUtility;
using Autodesk.Revit.DB;

using Autodesk.RevitExtractor.Data;

namespace RVT2LMV
{
    public partial class DbManager : IDisposable
    {
        private long m_rootEntId;
        /// <summary>
        /// Native database and table pointers; ReleaseResources commits and frees them and then
        /// sets them to null, and the null check is how a later call knows to skip them.
        /// </summary>
        private unsafe PropertyDatabase* m_pDB;
        private unsafe PropertyTable* m_pTable;
        private bool m_exportInstanceofAttr;
        private bool m_extendedProperties; 

        /// <summary>
        /// Flag value that GetParameterFlags returns for a read-only parameter; every other
        /// parameter gets 0.
        /// </summary>
        private static int afReadOnly = 8;

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DbManager));
 
        /// <summary>
        /// Native maps keyed by wide strings; FreeUnmanagedMemory clears, frees and nulls each one
        /// that is not null.
        /// </summary>
        private unsafe std.map<std.WString, long>* m_elemCategoryTb;

        private unsafe std.map<std.WString, long>* m_famNameTb;
        private unsafe std.map<std.WString, long>* m_propKeyMap;
        private unsafe std.map<std.WString, attributes_t>* m_linkedDocMap;
        private Dictionary<string, ElementId> m_allViews;
        private unsafe std.map<std.WString, long>* m_elementFlagMap;
        private Dictionary<ForgeTypeId, double> m_unitsAccuracyCache;

        private List<RevitLinkInstance> m_linkedDocs;
        private List<ModelInformation> m_linkedDocInfo; 

        private System.String m_dbPath, m_rvtPath, m_indexJsonPath;
        private Document m_doc;
        private Autodesk.Revit.DB.Units m_units;
        /// <summary>
        /// Link instance whose document is being exported. When it is not null, GetElementUniqueId
        /// and AddNestedFamilyToDB build combined link/element ids from it, and
        /// ExportLinkedModelData(Document) runs only while it is set.
        /// </summary>
        private Autodesk.Revit.DB.RevitLinkInstance m_RevitLinkInstance;
        /// <summary>
        /// Maps a nested family child's element id to its parent's id; AddElementToDB and
        /// AddNestedFamilyToDB read it so that a parent is exported before its child.
        /// </summary>
        private IDictionary<ElementId, ElementId> m_childParentMap;
        private List<BuiltInParameter> m_ForcedParameters;
        private unsafe std.map<std.WString, long>* m_typeFilePair;
        private long m_hyperlinkAttribute;
        private RvtExtractorUtils.REUtils m_reInst;
        private IParamDefManager m_paramDefManager;

        /// <summary>
        /// The interface to provide properties for revit element.
        /// </summary>
        private IPropertyProvider m_propertyProvider;

        /// <summary>
        /// Totals reported by GetMetricsReport; m_counterElement also drives the progress and
        /// collection check in Export_invert.
        /// </summary>
        private int m_counterElement, m_counterElementType, m_counterParameter, m_counterRelationship;
        
        // GC analysis.
        private int m_counterManualGC = 0;
        /// <summary>
        /// Sum of the forced collection times in milliseconds, each one truncated to a whole number
        /// before it is added.
        /// </summary>
        private uint m_manualGCTime = 0;

        /// <summary>
        /// Commits each native object's pending transaction before freeing it, so buffered writes
        /// reach the database. The table is handled first, then the database, then the maps, and
        /// after that the link instances and the definition manager.
        /// </summary>
        unsafe void ReleaseResources()
        {
            // Cleanup unmanaged resources
            if (m_pTable != null)
            {
                PropertyTable.commitTransaction(m_pTable);

                // The pointer is set to null after the free, so a repeated release skips this
                // block.
                UnsafeBuffer.@delete((byte*)m_pTable, 96);
                m_pTable = null;
            }

            if (m_pDB != null)
            {
                PropertyDatabase.commitTransaction(m_pDB);
                UnsafeBuffer.@delete((byte*)m_pDB, 8);

                m_pDB = null;
            }

            FreeUnmanagedMemory();

            // m_linkedDocs must not be null here, because foreach throws on a null list; null
            // entries inside the list are skipped.
            foreach (RevitLinkInstance linkedDoc in m_linkedDocs)
                linkedDoc?.Dispose();

            (m_paramDefManager as IDisposable)?.Dispose();

            // KeepAlive keeps this object from being collected while the native calls above still
            // use its pointers.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Opens a transaction on the native database and is paired with CommitTransaction; both
        /// need m_pDB, which ReleaseResources sets to null.
        /// </summary>
        public unsafe void BeginTransaction()
        {
            PropertyDatabase.beginTransaction(m_pDB);

            GC.KeepAlive(this);
        }

        public unsafe void CommitTransaction()
        {
            PropertyDatabase.commitTransaction(m_pDB);

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Empties and frees each native map and nulls its field, so a second call finds only null
        /// pointers and does nothing.
        /// </summary>
        public unsafe void FreeUnmanagedMemory()
        {
            if (m_elemCategoryTb != null)
            {
                StdExtensions.clear(m_elemCategoryTb);
                StdExtensions.map.clear(m_elemCategoryTb, m_elemCategoryTb);
                UnsafeBuffer.@delete((byte*)m_elemCategoryTb, 16);
                m_elemCategoryTb = null;
            }

            if (m_famNameTb != null)
            {
                StdExtensions.clear(m_famNameTb);
                StdExtensions.map.clear(m_famNameTb, m_famNameTb);
                UnsafeBuffer.@delete((byte*)m_famNameTb, 16);
                m_famNameTb = null;
            }

            if (m_propKeyMap != null)
            {
                StdExtensions.clear(m_propKeyMap);
                StdExtensions.map.clear(m_propKeyMap, m_propKeyMap);
                UnsafeBuffer.@delete((byte*)m_propKeyMap, 16);
                m_propKeyMap = null;
            }

            if (m_linkedDocMap != null)
            {
                StdExtensions.clear(m_linkedDocMap);
                StdExtensions.map.clear(m_linkedDocMap, m_linkedDocMap);
                UnsafeBuffer.@delete((byte*)m_linkedDocMap, 16);
                m_linkedDocMap = null;
            }

            if (m_elementFlagMap != null)
            {
                StdExtensions.clear(m_elementFlagMap);
                StdExtensions.map.clear(m_elementFlagMap, m_elementFlagMap);
                UnsafeBuffer.@delete((byte*)m_elementFlagMap, 16);
                m_elementFlagMap = null;
            }

            if (m_typeFilePair != null)
            {
                StdExtensions.clear(m_typeFilePair);
                StdExtensions.map.clear(m_typeFilePair, m_typeFilePair);
                UnsafeBuffer.@delete((byte*)m_typeFilePair, 16);
                m_typeFilePair = null;
            }

            GC.KeepAlive(this);
        }

        public string DBPath
        {
            get
            {
                return m_dbPath;
            }
        }

        public List<ModelInformation> LinkedDocInfo
        {
            get
            {
                return m_linkedDocInfo;
            }
        }

        /// <summary>
        /// Order matters here. Definitions left from an earlier document are cleared first, and the
        /// nested-family cache must exist before Export_invert, because AddElementToDB checks
        /// m_childParentMap for every element.
        /// </summary>
        void ExportDataFromDoc(Document doc)
        {
            m_paramDefManager.Clear();
            ExportExtraMetadata(doc);
            CacheNestedFamilyRelationship(doc);
            Export_invert(doc);
        }

        /// <summary>
        /// Skips elements already stored under their UniqueId, or under a link instance their
        /// combined id. In a non-linked document, nested family children go through their parent so
        /// the parent entity exists first. Otherwise 0 is passed as the parent entity.
        /// </summary>
        private void AddElementToDB(Document doc, Element elem, bool isLinkPrototypeDocument)
        {
            if (IsPropertiesAlreadyAdded(elem))
                return;

            if(m_childParentMap.ContainsKey(elem.Id) && doc.IsLinked == false)
            {
                AddNestedFamilyToDB(doc, elem, isLinkPrototypeDocument);
                return;
            }

            AddElementToDB(doc, elem, 0, isLinkPrototypeDocument);
        }

        /// <summary>
        /// Looks up the parent's entity id and, if there is none yet, exports the parent through
        /// AddElementToDB and looks it up again. The child is then stored under that id. A parent
        /// that is itself a nested child goes through the same path, so chains are exported from
        /// the top down. If the parent still has no entity, the child is skipped with a warning.
        /// </summary>
        private void AddNestedFamilyToDB(Document doc, Element elem, bool isLinkPrototypeDocument)
        {
            if(elem != null && m_childParentMap.ContainsKey(elem.Id))
            {
                // A parent id that does not resolve to an element leaves the child unexported.
                Element parent = doc.GetElement(m_childParentMap[elem.Id]);
                if(parent != null)
                {
                    try
                    {
                        long entId;
                        if (!isLinkPrototypeDocument && doc.IsLinked)
                            entId = FindEntityId(GlobalIdGenerator.GenerateGlobalUniqueId(m_RevitLinkInstance, parent));
                        else
                            entId = FindEntityId(parent.UniqueId);

                        // An entity id of 0 means that no entity was found for the parent.
                        if(entId == 0)
                        {
                            AddElementToDB(doc, parent, isLinkPrototypeDocument);
                            if (!isLinkPrototypeDocument && doc.IsLinked)
                                entId = FindEntityId(GlobalIdGenerator.GenerateGlobalUniqueId(m_RevitLinkInstance, parent));
                            else
                                entId = FindEntityId(parent.UniqueId);
                            if (entId == 0)
                            {
                                Log.WarnFormat("Can't export parent to DB for element: {0}", elem.Id);
                                return;
                            }
                        }
                        AddElementToDB(doc, elem, entId, isLinkPrototypeDocument);
                    }
                    finally
                    {
                        // The parent was fetched in this method, so it is disposed here on every
                        // path out of the try block.
                        parent?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Writes each parameter under the given entity, together with its definition and flags; a
        /// null or empty list writes nothing.
        /// </summary>
        private void ExportProperties(long rootEntId, System.String typeName, List<KeyValuePair<Parameter, int>> paramAndFlagsList)
        {
            if (paramAndFlagsList == null || paramAndFlagsList.Count == 0)
                return;

            foreach (KeyValuePair<Parameter, int> paramAndFlags in paramAndFlagsList)
            {
                Parameter param = paramAndFlags.Key;

                int paramFlags = paramAndFlags.Value;

                ExportParameterValue(rootEntId, param, m_paramDefManager.GetParamDef(param), typeName, paramFlags);
            }
        }

        private bool IsPropertiesAlreadyAdded(Element elem)
        {
            return IsPropertiesAlreadyAdded(GetElementUniqueId(elem));
        }

        /// <summary>
        /// A type filter combined by OR with its inverse matches every element, types and instances
        /// alike, so one iterator visits the whole document.
        /// </summary>
        void Export_invert(Document doc)
        {
            System.Diagnostics.Stopwatch stopWatch = null;
            Element elem = null;
            DateTime startTime = DateTime.UtcNow;
            try
            {
                using (var elemFilterClass = new ElementIsElementTypeFilter())
                using (var elemFilterClassInverted = new ElementIsElementTypeFilter(true))
                using (var elemFilterFinal = new LogicalOrFilter(elemFilterClass, elemFilterClassInverted))
                using (var collector = new FilteredElementCollector(doc))
                using (var iterator = collector.WherePasses(elemFilterFinal).GetElementIterator())
                {
                    stopWatch = System.Diagnostics.Stopwatch.StartNew();

                    while (iterator.MoveNext())
                    {
                        using (elem = iterator.Current)
                        {
                            // Only when doc is a link's own document is linked-model data also
                            // exported for the element.
                            bool isLinkPrototypeDocument = doc.IsLinked;
                            AddElementToDB(doc, elem, isLinkPrototypeDocument);
                            if (isLinkPrototypeDocument)
                                ExportLinkedModelData(doc, elem);

                            // Fires whenever the counter is a multiple of 10000, including 0, and
                            // fires again for each following element that leaves the counter
                            // unchanged.
                            if (m_counterElement % 10000 == 0)
                            {
                                stopWatch.Stop();
                                TimeSpan ts = stopWatch.Elapsed;
                                TimeSpan totalTimeSpan = DateTime.UtcNow - startTime;
                                Log.InfoFormat("Adding {0} elements took {1}.", m_counterElement, totalTimeSpan);
                                // ts covers only the time since the last restart. For example,
                                // with a threshold of 60 seconds and 75 seconds measured, a full
                                // collection is forced, and its time in milliseconds is added to
                                // m_manualGCTime.
                                if (ts.TotalSeconds > CalculateThreshold())
                                {
                                    stopWatch.Restart();
                                    GC.Collect();
                                    GC.WaitForPendingFinalizers();
                                    stopWatch.Stop();

                                    m_counterManualGC++;
                                    TimeSpan forceGCTs = stopWatch.Elapsed;
                                    uint manualGCTime = (uint) forceGCTs.TotalMilliseconds;
                                    m_manualGCTime += manualGCTime;
                                    Log.InfoFormat("Force GC({0}) for elapsed {1}s, gc took {2}ms.", m_counterManualGC, totalTimeSpan, manualGCTime);
                                }
                                // Restarting here makes the next measurement cover only the next
                                // stretch of elements, not the forced collection.
                                stopWatch.Restart();
                            }
                        }
                    }
                    // Cross links are written after the loop, when host and sub-family entities
                    // already exist; this step only looks entities up and adds none.
                    ExportNestedFamilyRelationship(doc);
                    ExportElementsFlags();
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole walk: the remaining elements, the cross links and
                // the flags are not exported, but the finally block still logs the time taken.
                Log.Error("RVT2LMV::DbManager::Export_invert", ex);
            }
            finally
            {
                TimeSpan finalTimeSpan = DateTime.UtcNow - startTime;
                Log.InfoFormat("Export by invert filter costs: {0} for {1} elements.", finalTimeSpan, m_counterElement);
            }
        }

        /// <summary>
        /// Walks every element of a linked document, caching its nested-family parents first, and
        /// passes each element to the per-element overload. It does nothing unless
        /// m_RevitLinkInstance is set, and it logs an exception instead of rethrowing it.
        /// </summary>
        private void ExportLinkedModelData(Document linkDocument)
        {
            if(m_RevitLinkInstance != null)
            {
                Element e = null;
                try
                {
                    CacheNestedFamilyRelationship(linkDocument);

                    using (var elemFilterClass = new ElementIsElementTypeFilter())
                    using (var elemFilterClassInverted = new ElementIsElementTypeFilter(true))
                    using (var elemFilterFinal = new LogicalOrFilter(elemFilterClass, elemFilterClassInverted))
                    using (var collector = new FilteredElementCollector(linkDocument))
                    using (var iterator = collector.WherePasses(elemFilterFinal).GetElementIterator())
                    {
                        e = null;
                        while (iterator.MoveNext())
                        {
                            e = iterator.Current;
                            if(e == null)
                            {
                                continue;
                            }
                            ExportLinkedModelData(linkDocument, e);
                            e?.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("RVT2LMV::DbManager::ExportLinkedModelData", ex);
                }
            }
        }

        /// <summary>
        /// A null element gives an empty string, and a host export returns the element's own
        /// UniqueId. With a link instance set, the plain UniqueId is kept if it is already stored;
        /// otherwise the combined "linkUniqueId/elementUniqueId" form is returned.
        /// </summary>
        string GetElementUniqueId(Element elem)
        {
            if (elem == null)
                return string.Empty;

            var UniqueId = elem.UniqueId;

            if (m_RevitLinkInstance != null && !IsPropertiesAlreadyAdded(UniqueId))
                return GlobalIdGenerator.GenerateGlobalUniqueId(m_RevitLinkInstance, elem);
            else
                return UniqueId;
        }

        /// <summary>
        /// Replaces famName with the element's name; a null element leaves famName unchanged.
        /// </summary>
        private void SetFamNameForSpecialCase(ref System.String famName, Element elem)
        {
            if (elem == null)
                return;

            famName = elem.Name;
        }

        /// <summary>
        /// For every family instance already stored under its plain UniqueId, adds a "Sub
        /// Family"/"Host Family" cross link to each of its sub-components that is also a stored
        /// family instance. Anything for which FindEntityId returns 0 is skipped.
        /// </summary>
        void ExportNestedFamilyRelationship(Document doc)
        {
            using (var collector = new FilteredElementCollector(doc))
            using (var iterator = collector.OfClass(typeof(FamilyInstance)).GetElementIterator())
            {
                while (iterator.MoveNext())
                {
                    using (var e = iterator.Current)
                    {
                        FamilyInstance fi = e as FamilyInstance;

                        if (fi != null &&
                            this.FindEntityId(fi.UniqueId) != 0)
                        {
                            foreach (var elementId in fi.GetSubComponentIds())
                            {
                                using (var maybeSubFamily = doc.GetElement(elementId))
                                {
                                    FamilyInstance subFamily = maybeSubFamily as FamilyInstance;
                                    if (subFamily == null)
                                        continue;

                                    long subFamilyEntId = this.FindEntityId(subFamily.UniqueId);
                                    if (subFamilyEntId == 0)
                                        continue;

                                    AddCrossLink(doc, fi.Id, subFamilyEntId, "Sub Family", "Host Family");
                                }
                            }
                        }
                    }
                }
            }

            Log.Info("Export of nested family relationships finished.");
        }

        /// <summary>
        /// A null parameter gives 0. If reading IsReadOnly throws, the result is also 0, and a
        /// warning is logged.
        /// </summary>
        int GetParameterFlags(Parameter parameter)
        {
            if (parameter == null)
                return 0;

            try
            {
                return (parameter.IsReadOnly ? afReadOnly : 0);
            }
            catch (Exception ex)
            {
                Log.Warn("Can't obtain IsReadOnly state of a parameter.", ex);
                return 0;
            }
        }

        /// <summary>
        /// These lookups pass straight through to m_paramDefManager.
        /// </summary>
        DefinitionProxy GetParamDef(Parameter param)
        {
            return m_paramDefManager.GetParamDef(param);
        }

        String GetEnglishName(ElementId paramId, DefinitionProxy defProxy)
        {
            return m_paramDefManager.GetEnglishName(paramId, defProxy);
        }

        String GetLocalizedName(ElementId paramId, DefinitionProxy defProxy)
        {
            return m_paramDefManager.GetLocalizedName(paramId, defProxy);
        }

        String GetGroupName(ElementId paramId, DefinitionProxy defProxy)
        {
            return m_paramDefManager.GetGroupName(paramId, defProxy);
        }

        /// <summary>
        /// Reads the configured number of seconds allowed per 10000 elements on every call, so a
        /// change to the configuration applies at the next check.
        /// </summary>
        int CalculateThreshold()
        {
            return Autodesk.ExtractorUtility.Config.ThresholdFor10000ElementsInSeconds;
        }

        /// <summary>
        /// The document count is the number of linked documents plus one for the host, so two
        /// linked models report 3. The GC time is the summed milliseconds of the forced
        /// collections.
        /// </summary>
        public string GetMetricsReport()
        {
            return string.Format("Exported {0} documents with {1} element types, {2} elements, {3} parameters, and {4} relationships in total. GC counter = {5}, GC time consuming = {6}, GC threshold = {7}.", m_linkedDocInfo.Count + 1, m_counterElementType, m_counterElement, m_counterParameter, m_counterRelationship, m_counterManualGC, m_manualGCTime, Config.ThresholdFor10000ElementsInSeconds);
        }


        /// <summary>
        /// Native memory is released only when disposing is true; with false, nothing is freed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

            if (disposing)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize stops finalization from running once the resources have already
            // been released.
            GC.SuppressFinalize(this);
        }
        
    }
}
