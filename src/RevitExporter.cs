/*
 * Implements Revit's IModelExportContext callbacks to turn the elements of a 3D view into trees of
 * InstanceGeometry, passing each finished tree to WriteInstanceGeometryIntoLMV. OnElementBegin
 * opens a root instance. OnInstanceBegin and OnInstanceEnd descend and climb through the Parent
 * link, so m_currentInstanceGeometry is always the innermost open instance, and OnPolymesh and
 * OnCurve append to it. Geometry from the first instance of a symbol is cached by symbol unique id
 * and copied into later instances unless the element is cut; the cache is cleared after each
 * written element. Link instances and linked documents sit on stacks so lookups and global ids
 * resolve against the right document. Dispose releases the collections and native resources, while
 * the finalizer releases only the native ones.
 */
using Autodesk.Revit.DB;
using log4net;
using System;
using System.Collections.Generic;
using Autodesk.ExtractorUtility;
using ErrorCodes = Autodesk.ExtractorUtility.ErrorCodes;
using ExtractorToolkitInterop;
using Autodesk.ExtractorUtility.Log;

namespace RVT2LMV
{
	public partial class RevitExporter : IModelExportContext, IDisposable
	{
		// Private members
		private bool m_canceled;
		/// <summary>
		/// Gates ExportSpatialElements; rooms and spaces are exported only when this is true.
		/// </summary>
		bool m_isMasterView = false;

		private int m_index;                                          // element's index in the vector (used by VNM).

		// log, error messages generated duing parsing revit file
		private System.Collections.Generic.IList<GeometryNodeMessage> m_messages;
		private unsafe autodesk.cloudplatform.package.Package* m_package;

		private unsafe autodesk.cloudplatform.package.InstanceTreeNode* m_treeRoot;
		/// <summary>
		/// Set by CacheCurve to the node on top of the native node stack each time a curve is
		/// cached.
		/// </summary>
		private unsafe autodesk.cloudplatform.package.InstanceTreeNode* m_nextNode;
		//A data structure contains a meterial and uv-mapping tree
		private MaterialManager m_matManager;

		/// <summary>
		/// Native stack of tree nodes; OnViewEnd and OnLinkEnd each pop one level from it.
		/// </summary>
		private unsafe std.NodeStack* m_nodeStacks;

		private float m_defaultResabs;

		private Document   m_doc;
		private View3D     m_view;

		/// <summary>
		/// Passed to AddViewableToElement so every property-database entity linked by
		/// LinkGNodeToPropertyDb records this view.
		/// </summary>
		private unsafe std.wstring* m_viewId;

		private System.Collections.Generic.IDictionary<string, SharedSymbolData> m_symbols = new System.Collections.Generic.Dictionary<string, SharedSymbolData>();
		/// <summary>
		/// Keyed by symbol unique id. OnInstanceEnd fills it from the first instance of a symbol,
		/// OnPolymesh and OnCurve skip geometry for symbols already present, and OnElementEnd
		/// clears it after writing an element.
		/// </summary>
		private System.Collections.Generic.IDictionary<string, SymbolGeometry> m_symbolGeometry = new System.Collections.Generic.Dictionary<string, SymbolGeometry>();

		/// <summary>
		/// Element whose geometry is being collected; OnMaterial uses its id, so it must be set
		/// before materials arrive.
		/// </summary>
		private Element     m_currElem;

		// revit's standard unit -> LMV standard unit (meter)
		private static readonly ILog Log = LogManager.GetLogger(typeof(RevitExporter));
		/// <summary>
		/// Filled once by the static constructor; several Revit units share one name, e.g. both
		/// feet and feet-with-fractional-inches map to "foot".
		/// </summary>
		private static Dictionary<ForgeTypeId, string> m_rvtLmvUnitMap = new Dictionary<ForgeTypeId, string>();
		private BoundingBoxXYZ m_sectionBox = null;

		private int m_cuttingElementIndex = 0;
		/// <summary>
		/// Only when true does CalculateIsCurrentElementCut test the element's bounding box against
		/// the section box.
		/// </summary>
		private bool m_isSectionBoxEnabled = false;
		/// <summary>
		/// Recomputed in OnElementBegin; when true the symbol cache is neither read nor written, so
		/// each instance keeps its own cut geometry.
		/// </summary>
		private bool m_isCurrentElementCut = false;

		//data extracted for LMVTK
		private CameraInformation m_camera = null;
		private Float3 m_sceneBboxMin = new Float3();
		private Float3 m_sceneBboxMax = new Float3();

		/// <summary>
		/// Set by the first ExtendBy call, after which the min and max fields hold the scene
		/// bounds.
		/// </summary>
		private bool m_isSceneBboxInitialized = false;

		// Keep track of linked documents
		private Stack<Document> m_linkedDocs = new Stack<Document>();
		/// <summary>
		/// The top entry is passed to GlobalIdGenerator so ids of elements inside a link include
		/// that link instance.
		/// </summary>
		private Stack<RevitLinkInstance> m_links = new Stack<RevitLinkInstance>();

		/// <summary>
		/// Innermost open instance; it moves down in OnInstanceBegin and back up in OnInstanceEnd.
		/// </summary>
		private InstanceGeometry m_currentInstanceGeometry = null;

		private string m_rootDir;

		/// <summary>
		/// May be null; then Start opens no transaction and LinkGNodeToPropertyDb returns -1.
		/// </summary>
		private DbManager m_dbManager;


		static RevitExporter()
		{
			m_rvtLmvUnitMap.Add(UnitTypeId.Meters, "meter");
			m_rvtLmvUnitMap.Add(UnitTypeId.Decimeters, "decimeter");
			m_rvtLmvUnitMap.Add(UnitTypeId.Centimeters, "centimeter");
			m_rvtLmvUnitMap.Add(UnitTypeId.Millimeters, "millimeter");
			m_rvtLmvUnitMap.Add(UnitTypeId.Feet, "foot");
			m_rvtLmvUnitMap.Add(UnitTypeId.FeetFractionalInches, "foot");
			m_rvtLmvUnitMap.Add(UnitTypeId.Inches, "inch");
			m_rvtLmvUnitMap.Add(UnitTypeId.FractionalInches, "inch");
		}

		/// <summary>
		/// Exports rooms and spaces whose phase text equals the view's phase, each as a standalone
		/// root instance with identity transform, outside the normal element callbacks.
		/// </summary>
		private void ExportSpatialElements(View3D vi3d)
		{
			if (m_isMasterView && vi3d != null)
			{
				Parameter phaseNameParam = vi3d.get_Parameter(BuiltInParameter.VIEW_PHASE);
				if (phaseNameParam != null)
				{
					FilteredElementCollector collector = new FilteredElementCollector(vi3d.Document);
					collector.OfClass(typeof(Autodesk.Revit.DB.SpatialElement));
					foreach (Element elem in collector)
					{
						if (elem is Autodesk.Revit.DB.Architecture.Room || elem is Autodesk.Revit.DB.Mechanical.Space)
						{
							Parameter phaseParam = elem.get_Parameter(BuiltInParameter.ROOM_PHASE);
							// Phases are compared by display string, so a room whose phase shows
							// the same text as the view's phase is included.
							if (phaseParam != null && phaseParam.AsValueString() == phaseNameParam.AsValueString())
							{
								try
								{
									m_currElem = elem;
									m_currentInstanceGeometry = new InstanceGeometry(elem.Id.IntegerValue);
									m_currentInstanceGeometry.Transform = Transform.Identity;
									m_currentInstanceGeometry.AddSpatialElement(m_currElem as SpatialElement, vi3d);
									m_currentInstanceGeometry.Parent = null;
									m_currentInstanceGeometry.ElementId = m_currElem.Id.IntegerValue;
									m_currentInstanceGeometry.UniqueId = m_currElem.UniqueId;
									WriteInstanceGeometryIntoLMV(m_currElem, m_currentInstanceGeometry);
								}
								catch (Exception ex)
								{
									// A failing room or space is logged and reported, then
									// skipped, so the remaining ones are still exported.
									string msg = string.Format(
										"Error exporting spatial element {1} for view 3D {0} phase \"{2}\". Skip the spatial element.",
										vi3d.Id.IntegerValue, elem.Id.IntegerValue, phaseParam.AsValueString());
									Log.Warn(msg, ex);
									ExceptionReporter.Report(msg, ex);
								}
								finally
								{
									// Clears the shared state so later callbacks do not see this
									// spatial element as current.
									m_currentInstanceGeometry?.Dispose();
									m_currentInstanceGeometry = null;
									m_currElem = null;
								}
							}
						}
						elem?.Dispose();
					}
					collector.Dispose();
				}
			}
		}

		/// <summary>
		/// Turns a curve into a point list and appends it to the current instance. The material
		/// comes from the line style category's colour when valid, otherwise the default line
		/// material.
		/// </summary>
		private unsafe void CacheCurve(Curve curve)
		{
			m_nextNode = StackTopNode();
			GraphicsStyle lineStyle = GetCurrentDocument().GetElement(curve.GraphicsStyleId) as GraphicsStyle;
			Autodesk.Revit.DB.Category lineCategory = lineStyle?.GraphicsStyleCategory;
			Autodesk.Revit.DB.Color lineColor = lineCategory?.LineColor;
			int matIdx = m_matManager.defaultIndexForLineWithoutMaterial;
			if (lineColor?.IsValid == true)
			{
				// Channels are scaled from 0–255 to 0–1, e.g. 255 becomes 1.0; the new material's
				// index is then read back from currentIndex.
				ExtractorToolkitInterop.Color simpleColor = new ExtractorToolkitInterop.Color((float)(lineColor.Red / 255.0), (float)(lineColor.Green / 255.0), (float)(lineColor.Blue / 255.0), 1.0f);
				m_matManager.AddSimpleMaterial(lineCategory.Id, simpleColor);
				matIdx = m_matManager.currentIndex;
			}
			lineCategory?.Dispose();
			lineStyle?.Dispose();

			var points = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();

			Type type = curve.GetType();
			// Lines need only their two end points; other curves are sampled.
			if (type.Name.Equals("Line"))
			{
				points.Add(curve.GetEndPoint(0));
				points.Add(curve.GetEndPoint(1));
			}
			else
			{
				// Curves longer than 10 are cut into ten steps, shorter ones into one step, so a
				// short arc yields only its start and end points.
				int numberOfSamples = 1;
				if (curve.Length > 10)
					numberOfSamples = 10;

				if (type.Name.Equals("Arc"))
				{
					// An unbound arc is sampled over a full turn, 0 to 2π.
					double parStart, parEnd;
					if (curve.IsBound)
					{
						parStart = curve.GetEndParameter(0);
						parEnd = curve.GetEndParameter(1);
					}
					else
					{
						parStart = 0.0;
						parEnd = 2.0 * Math.PI;
					}

					double parWidth = parEnd - parStart;
					double delta = parWidth / numberOfSamples;

					// The second Evaluate argument is Revit's normalized flag; here it is true
					// only for a bound, non-cyclic curve.
					bool isCycled = curve.IsBound && !curve.IsCyclic;
					if (parStart < parEnd)
					{
						do
						{
							points.Add(curve.Evaluate(parStart, isCycled));
							parStart += delta;
						} while (parStart < parEnd);
					}
					// The end point is added after the loop, so a long bound arc from 0 to π gives
					// samples at 0, π/10, … and then π itself.
					points.Add(curve.Evaluate(parEnd, isCycled));
				}
				else if (type.Name.Equals("Ellipse"))
				{
					double parStart, parEnd;
					if (curve.IsBound)
					{
						parStart = curve.GetEndParameter(0);
						parEnd = curve.GetEndParameter(1);
					}
					else
					{
						parStart = 0.0;
						parEnd = 2.0 * Math.PI;
					}

					double parWidth = parEnd - parStart;
					double delta = parWidth / numberOfSamples;

					bool isCycled = curve.IsBound && !curve.IsCyclic;
					if (parStart < parEnd)
					{
						do
						{
							points.Add(curve.Evaluate(parStart, isCycled));
							parStart += delta;
						} while (parStart < parEnd);
					}
					points.Add(curve.Evaluate(parEnd, isCycled));
				}
				else
				{
					double parStart = curve.GetEndParameter(0);
					double parEnd = curve.GetEndParameter(1);

					// For other curve types the parameters count as normalized only when the curve
					// is bound and non-cyclic and its end parameters already lie within 0 to 1
					// (with 1e-9 tolerance).
					bool isCycled = (curve.IsBound && !curve.IsCyclic && parStart > 0 && parEnd < 1 + 1e-9);
					double delta = (parEnd - parStart) / numberOfSamples;
					if (parStart < parEnd)
					{
						do
						{
							points.Add(curve.Evaluate(parStart, isCycled));
							parStart = delta + parStart;
						} while (parStart < parEnd);
					}
					points.Add(curve.Evaluate(parEnd, isCycled));
				}
			}
			m_currentInstanceGeometry.AddCurvePntsList((uint)matIdx, points);
			// Keeps this object reachable until the native-backed calls above finish, so the
			// finalizer cannot release native resources in the middle of them.
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Fills the shared camera from the view node. Position and directions come from the view's
		/// orientation, while extents and target distance come from the node.
		/// </summary>
		private void AddCamera(ViewNode node)
		{
			if (m_camera == null)
				m_camera = new CameraInformation();

			CameraInfo node_info = node.GetCameraInfo();
			Boolean isPerspective = node_info.IsPerspective;

			ViewOrientation3D view_orientation3D = m_view.GetOrientation();

			m_camera.TargetDistance = (float)node_info.TargetDistance;

			if (isPerspective)
			{
				double horizontalExtent = node_info.HorizontalExtent;
				double puV = node_info.TargetDistance * 2.0;
				// Field of view is 2·atan(width / (2·distance)); e.g. extent 2 at distance 1 gives
				// 2·atan(1) = π/2, i.e. 90°.
				m_camera.FOV = (float)(Math.Atan(horizontalExtent / puV) * 2.0);
			}
			else
			{
				// Orthographic cameras carry FOV 0 and use OrthoHeight instead.
				m_camera.FOV = 0.0f;
			}

			m_camera.IsPerspective = isPerspective;
			m_camera.CameraPosition.Set((float)view_orientation3D.EyePosition.X, (float)view_orientation3D.EyePosition.Y, (float)view_orientation3D.EyePosition.Z);
			m_camera.ForwardDirection.Set((float)view_orientation3D.ForwardDirection.X, (float)view_orientation3D.ForwardDirection.Y, (float)view_orientation3D.ForwardDirection.Z);
			m_camera.UpDirection.Set((float)view_orientation3D.UpDirection.X, (float)view_orientation3D.UpDirection.Y, (float)view_orientation3D.UpDirection.Z);

			m_camera.AspectRatio = (float)(node_info.HorizontalExtent / node_info.VerticalExtent);

			m_camera.OrthoHeight = (float)node_info.VerticalExtent;
		}

		/// <summary>
		/// Finds the database entity for the element's global id, built from the top link instance
		/// (or none in the host document). When found, it tags the native node with the entity id
		/// and records this view on it. Returns -1 without a database and 0 when no entity is
		/// found.
		/// </summary>
		private unsafe long LinkGNodeToPropertyDb(Element elem, autodesk.cloudplatform.package.InstanceTreeNode* pNode)
		{
			if (m_dbManager == null)
			{
				return -1;
			}
			var parentElementId = m_dbManager.FindEntityId(GlobalIdGenerator.GenerateGlobalUniqueId(m_links.Count > 0 ? m_links.Peek() : null, elem));
			if (parentElementId == 0)
				Log.WarnFormat("Can't get parent db id for element:{0}", elem.Id);
			else
			{
				NativeHelpers.SetNodeDbId(pNode, (ulong)parentElementId);
				m_dbManager.AddViewableToElement(m_viewId, parentElementId);
			}
			GC.KeepAlive(this);
			return parentElementId;
		}

		/// <summary>
		/// True when the element's model bounding box, widened by 1e-08, meets an enabled section
		/// box, or when any solid or void instance cuts the element. The cut lookups run only if
		/// the box test is false.
		/// </summary>
		private bool CalculateIsCurrentElementCut()
		{
			bool intersectsSectionBox = false;
			if (m_isSectionBoxEnabled)
			{
				var bbox = m_currElem.get_BoundingBox(null);
				if (bbox != null)
				{
					NativeHelpers.ExpandBoundingBox(bbox, 1e-08);
					intersectsSectionBox = IsBoundingBoxIntersectWithSectionBox(bbox);
				}
			}
			GC.KeepAlive(this);
			return intersectsSectionBox
				|| SolidSolidCutUtils.GetCuttingSolids(m_currElem).Count > 0
				|| InstanceVoidCutUtils.GetCuttingVoidInstances(m_currElem).Count > 0;
		}

		/// <summary>
		/// Opens the database transaction before any geometry arrives and always returns true, so
		/// the export goes ahead.
		/// </summary>
		public virtual bool Start()
		{
			using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::Start"))
			{
				m_dbManager?.BeginTransaction();
				Log.Info("Start exporting geometry...");
				return true;
			}
		}

		public virtual bool IsCanceled()
		{
			return m_canceled;
		}

		public virtual unsafe void OnViewEnd(ElementId elementId)
		{
			using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnViewEnd"))
			{
				NativeHelpers.PopStack(m_nodeStacks);
				Log.DebugFormat("RVT2LMV::RevitExporter::OnViewEnd {0}", elementId.IntegerValue);
			}

			GC.KeepAlive(this);
		}

		/// <summary>
		/// Resolves the id in the current document, so inside a link it is looked up in the linked
		/// document. Cut status is decided before any geometry arrives, because OnPolymesh, OnCurve
		/// and OnInstanceEnd read it.
		/// </summary>
		public virtual RenderNodeAction OnElementBegin(ElementId elementId)
		{
			Log.DebugFormat("RVT2LMV::RevitExporter::OnElementBegin {0}", elementId.IntegerValue);
			using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnElementBegin"))
			{
				Element elem = GetCurrentDocument().GetElement(elementId);
				m_currElem = elem;

				RevitLinkInstance linkInstance = elem as RevitLinkInstance;
				if (linkInstance != null)
				{
					// Popped again in OnLinkEnd, so link nesting stays balanced.
					m_links.Push(linkInstance);
				}

				m_isCurrentElementCut = CalculateIsCurrentElementCut();
				m_currentInstanceGeometry = new InstanceGeometry(elementId.IntegerValue);
				m_currentInstanceGeometry.Transform = Transform.Identity;
				return RenderNodeAction.Proceed;
			}
		}

		/// <summary>
		/// Finishes the element's instance tree and writes it. An exception here is logged and
		/// recorded in m_messages, so export continues with the next element.
		/// </summary>
		public virtual void OnElementEnd(ElementId elementId)
		{
			Exception elementException = null;
			using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnElementEnd"))
			{

				if (m_currentInstanceGeometry != null)
				{
					try
					{
						if (m_currElem != null)
						{
							//skip empty InstanceGeometry without material or IsValid() == false
							while (!m_currentInstanceGeometry.IsValid() && m_currentInstanceGeometry.SubInstanceCount == 1 && (m_currentInstanceGeometry.Transform == null || m_currentInstanceGeometry.Transform.IsIdentity))
							{
								m_currentInstanceGeometry = m_currentInstanceGeometry.SubInstances[0];
							}
							// Detaches the chosen instance so it is written as a root.
							m_currentInstanceGeometry.Parent = null;
							m_currentInstanceGeometry.ElementId = elementId.IntegerValue;
							m_currentInstanceGeometry.UniqueId = m_currElem.UniqueId;
							if (m_currentInstanceGeometry != null && InstanceGeometry.IsValid(m_currentInstanceGeometry))
							{
								WriteInstanceGeometryIntoLMV(m_currElem, m_currentInstanceGeometry);
								// The symbol cache lives for one written element only.
								m_symbolGeometry.Clear();
							}
						}
						else
						{
							Log.WarnFormat("Can't get element from Id : {0}", elementId.IntegerValue);
						}
					}
					catch (Exception ex)
					{
						elementException = ex;

						Log.Error("Error in RevitExporter::OnElementEnd", elementException);
						m_messages.Add(new GeometryNodeMessage(GeometryNodeMessageType.Error, (ErrorCodes)ExtractorErrorCodes.GeneralException, elementId.IntegerValue.ToString(), elementException.Message));
					}

					m_currentInstanceGeometry?.Dispose();
					m_currentInstanceGeometry = null;
				}
				else
				{
					Log.WarnFormat("Null current instance geometry for element {0} on calling RVT2LMV::RevitExporter::OnElementEnd", elementId.IntegerValue);
				}

				Log.DebugFormat("RVT2LMV::RevitExporter::OnElementEnd {0}", elementId.IntegerValue);
			}
		}

		public virtual RenderNodeAction OnFaceBegin(FaceNode node)
		{
			return RenderNodeAction.Proceed;
		}

		public virtual void OnFaceEnd(FaceNode node)
		{
		}

		/// <summary>
		/// Opens a child instance whose index is the parent's current child count (first child 0),
		/// carrying the symbol's id, unique id and transform; it becomes the current instance.
		/// </summary>
		public virtual RenderNodeAction OnInstanceBegin(Autodesk.Revit.DB.InstanceNode node)
		{
			ElementId elementId = node.GetSymbolGeometryId().SymbolId;
			Log.DebugFormat("RVT2LMV::RevitExporter::OnInstanceBegin for symbol {0}", elementId.IntegerValue);
			using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnInstanceBegin"))
			{
				var subInstanceGeom = new InstanceGeometry(m_currentInstanceGeometry.SubInstanceCount);

				subInstanceGeom.SymbolId = elementId.IntegerValue;
				subInstanceGeom.SymbolUniqueId = node.GetSymbolGeometryId().AsUniqueIdentifier();
				subInstanceGeom.Transform = node.GetTransform();

				m_currentInstanceGeometry.AddSubInstance(subInstanceGeom);
				m_currentInstanceGeometry = subInstanceGeom;
				return RenderNodeAction.Proceed;
			}
		}

		/// <summary>
		/// Closes the current instance and climbs back to its parent. If the symbol is already
		/// cached, the cached geometry and curves are copied in; otherwise this instance's geometry
		/// becomes the cache entry. For cut elements neither happens.
		/// </summary>
		public virtual void OnInstanceEnd(Autodesk.Revit.DB.InstanceNode node)
		{
			using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnInstanceEnd"))
			{
				if (!string.IsNullOrEmpty(m_currentInstanceGeometry.SymbolUniqueId) && m_symbolGeometry.ContainsKey(m_currentInstanceGeometry.SymbolUniqueId) && !m_isCurrentElementCut)
				{
					var symbolGeometry = m_symbolGeometry[m_currentInstanceGeometry.SymbolUniqueId];
					m_currentInstanceGeometry.Geometry = symbolGeometry.Geometry;
					m_currentInstanceGeometry.CurvesList = symbolGeometry.CurvesList;
				}
				else if (!string.IsNullOrEmpty(m_currentInstanceGeometry.SymbolUniqueId) && !m_symbolGeometry.ContainsKey(m_currentInstanceGeometry.SymbolUniqueId) && !m_isCurrentElementCut)
				{
					var symbolGeometry = new SymbolGeometry(m_currentInstanceGeometry.SymbolUniqueId);
					symbolGeometry.Geometry = m_currentInstanceGeometry.Geometry;
					symbolGeometry.CurvesList = m_currentInstanceGeometry.CurvesList;
					m_symbolGeometry[m_currentInstanceGeometry.SymbolUniqueId] = symbolGeometry;
				}

				// An instance with no valid geometry and no transform is marked with
				// InvalidSymbolId.
				if (!m_currentInstanceGeometry.IsValid() && m_currentInstanceGeometry.Transform == null)
				{
					//empty instance
					m_currentInstanceGeometry.SymbolId = SymbolGeometry.InvalidSymbolId;
					m_currentInstanceGeometry.Transform = null;
				}

				// A root instance has no parent and stays current.
				if (m_currentInstanceGeometry.Parent != null)
				{
					m_currentInstanceGeometry = m_currentInstanceGeometry.Parent;
				}

				Log.DebugFormat("RVT2LMV::RevitExporter::OnInstanceEnd for symbol {0}", node.GetSymbolGeometryId().AsUniqueIdentifier());
			}
		}

		/// <summary>
		/// Undoes one link level on all three stacks: native nodes, linked documents and link
		/// instances.
		/// </summary>
		public virtual unsafe void OnLinkEnd(LinkNode node)
		{
			using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnLinkEnd"))
			{
				NativeHelpers.PopStack(m_nodeStacks);
				m_linkedDocs.Pop();
				m_links.Pop();
				Log.DebugFormat("RVT2LMV::RevitExporter::OnLinkEnd of document {0}", node.GetDocument().PathName);
			}
			GC.KeepAlive(this);
		}

		public virtual void OnLight(LightNode node)
		{
		}

		public virtual void OnRPC(RPCNode node)
		{
		}

		/// <summary>
		/// Registers the material against the current element; meshes that follow use its index
		/// through m_matManager.currentIndex.
		/// </summary>
		public virtual void OnMaterial(MaterialNode node)
		{
			using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnMaterial"))
			{
				m_matManager.AddMaterial(GetCurrentDocument(), m_currElem.Id, node);
			}
		}

		/// <summary>
		/// A mesh is stored only if the instance has no symbol, the symbol is not cached yet, or
		/// the element is cut; otherwise OnInstanceEnd supplies the cached geometry.
		/// </summary>
		public virtual void OnPolymesh(PolymeshTopology node)
		{
			if (string.IsNullOrEmpty(m_currentInstanceGeometry.SymbolUniqueId) || !m_symbolGeometry.ContainsKey(m_currentInstanceGeometry.SymbolUniqueId) || m_isCurrentElementCut)
			{
				// collect all produced geometry as it is in this single instance only.
				using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnPolymesh"))
				{
					m_currentInstanceGeometry.AppendMesh(m_matManager.currentIndex, node);
				}
			}
		}

		/// <summary>
		/// Same cache rule as OnPolymesh; it always returns Proceed so traversal continues.
		/// </summary>
		public virtual RenderNodeAction OnCurve(CurveNode node)
		{
			if (string.IsNullOrEmpty(m_currentInstanceGeometry.SymbolUniqueId) || !m_symbolGeometry.ContainsKey(m_currentInstanceGeometry.SymbolUniqueId) || m_isCurrentElementCut)
			{
				using (var PerformanceAccumulator = new AccumulativeLogTimer.Accumulator("RVT2LMV::RevitExporter::OnCurve"))
				{
					Curve curve = node.GetCurve();
					CacheCurve(curve);
				}
			}
			return RenderNodeAction.Proceed;
		}

		public virtual RenderNodeAction OnPolyline(PolylineNode node)
		{
			return RenderNodeAction.Proceed;
		}

		public virtual RenderNodeAction OnPoint(Autodesk.Revit.DB.PointNode node)
		{
			return RenderNodeAction.Proceed;
		}

		public virtual void OnLineSegment(LineSegment node)
		{
		}

		public virtual void OnPolylineSegments(PolylineSegments node)
		{
		}

		public virtual void OnText(TextNode node)
		{
		}

		/// <summary>
		/// Inside a link the top linked document is used, otherwise the host document.
		/// </summary>
		private Document GetCurrentDocument() { return (m_linkedDocs.Count > 0 ? m_linkedDocs.Peek() : m_doc); }

		/// <summary>
		/// Grows the scene bounds component by component; e.g. current min (0,0,0) extended by min
		/// (-1,2,3) becomes (-1,0,0).
		/// </summary>
		void ExtendBy(Float3 min, Float3 max)
		{
			m_isSceneBboxInitialized = true;
			m_sceneBboxMin.Set(Math.Min(m_sceneBboxMin.Get(0), min.Get(0)), Math.Min(m_sceneBboxMin.Get(1), min.Get(1)), Math.Min(m_sceneBboxMin.Get(2), min.Get(2)));
			m_sceneBboxMax.Set(Math.Max(m_sceneBboxMax.Get(0), max.Get(0)), Math.Max(m_sceneBboxMax.Get(1), max.Get(1)), Math.Max(m_sceneBboxMax.Get(2), max.Get(2)));
		}

		/// <summary>
		/// Only native resources are released here, since managed members may already have been
		/// finalized.
		/// </summary>
		~RevitExporter()
		{
			Dispose(false);
		}

		/// <summary>
		/// Empties the managed collections and disposes the open instance before releasing native
		/// resources.
		/// </summary>
		private void ReleaseResources()
		{
			m_messages.Clear();
			(m_messages as IDisposable)?.Dispose();
			m_linkedDocs.Clear();
			(m_linkedDocs as IDisposable)?.Dispose();
			m_links.Clear();
			(m_links as IDisposable)?.Dispose();

			m_symbols.Clear();
			(m_symbols as IDisposable)?.Dispose();
			m_symbolGeometry.Clear();
			(m_symbolGeometry as IDisposable)?.Dispose();

			m_currentInstanceGeometry?.Dispose();
			ReleaseNativeResources();
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
			else
			{
				ReleaseNativeResources();
			}
		}

		/// <summary>
		/// Suppressing finalization stops the finalizer from releasing native resources a second
		/// time.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
