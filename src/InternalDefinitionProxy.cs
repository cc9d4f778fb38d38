/*
 * Wraps a Revit InternalDefinition and caches six of its values: BuiltInParameter, Id,
 * VariesAcrossGroups, Visible, the parameter type id and the type id. Each value is read from the
 * wrapped definition the first time its property or getter is called, and later calls return the
 * value held by the same Lazy. The constructor passes the definition to the base proxy, then
 * builds the six Lazy fields. If building them throws, it disposes the base before the exception
 * leaves.
 */
using global::System;
using global::System.Linq;
using global::System.Collections.Generic;
using global::System.Runtime;
using global::System.Runtime.ExceptionServices;
using global::System.Runtime.InteropServices;
using global::System.Runtime.CompilerServices;
using global::Autodesk.Revit.DB;

namespace RVT2LMV
{
	public class InternalDefinitionProxy : DefinitionProxy
	{
		private InternalDefinition _internalDefinition;

		/// <summary>
		/// Each Lazy is built from a factory in the default thread-safe mode, so its Initialize
		/// method runs at most once. If that call throws, the same exception is rethrown on every
		/// later access rather than retried.
		/// </summary>
		private Lazy<BuiltInParameter> _cacheBuiltInParameter;

		private Lazy<ElementId> _cacheId;

		private Lazy<bool> _cacheVariesAcrossGroups;

		private Lazy<bool> _cacheVisible;

		private Lazy<ForgeTypeId> _cacheParameterTypeId;

		private Lazy<ForgeTypeId> _cacheTypeId;

		public InternalDefinition InternalDefinition
		{
			get
			{
				return _internalDefinition;
			}
		}

		public BuiltInParameter BuiltInParameter
		{
			get
			{
				return _cacheBuiltInParameter.Value;
			}
		}

		public ElementId Id
		{
			get
			{
				return _cacheId.Value;
			}
		}

		public bool VariesAcrossGroups
		{
			get
			{
				return _cacheVariesAcrossGroups.Value;
			}
		}

		public bool Visible
		{
			get
			{
				return _cacheVisible.Value;
			}
		}

		/// <summary>
		/// Unlike the other properties, this is not cached: it asks the wrapped definition on every
		/// call, so it tracks that object's current state.
		/// </summary>
		public bool IsValidObject
		{
			get
			{
				return _internalDefinition.IsValidObject;
			}
		}

		private BuiltInParameter InitializeBuiltInParameter()
		{
			return _internalDefinition.BuiltInParameter;
		}

		private ElementId InitializeId()
		{
			return _internalDefinition.Id;
		}

		private bool InitializeVariesAcrossGroups()
		{
			return _internalDefinition.VariesAcrossGroups;
		}

		private bool InitializeVisible()
		{
			return _internalDefinition.Visible;
		}

		private ForgeTypeId InitializeParameterTypeId()
		{
			return _internalDefinition.GetParameterTypeId();
		}

		private ForgeTypeId InitializeTypeId()
		{
			return _internalDefinition.GetTypeId();
		}

		public InternalDefinitionProxy(InternalDefinition internalDefinition)
			: base(internalDefinition)
		{
			_internalDefinition = internalDefinition;
			// The flag stays false if any Lazy construction throws, and that is what the finally
			// block checks before releasing the base proxy.
			bool initialized = false;
			try
			{
				_cacheBuiltInParameter = new Lazy<BuiltInParameter>(InitializeBuiltInParameter);
				_cacheId = new Lazy<ElementId>(InitializeId);
				_cacheVariesAcrossGroups = new Lazy<bool>(InitializeVariesAcrossGroups);
				_cacheVisible = new Lazy<bool>(InitializeVisible);
				_cacheParameterTypeId = new Lazy<ForgeTypeId>(InitializeParameterTypeId);
				_cacheTypeId = new Lazy<ForgeTypeId>(InitializeTypeId);
				initialized = true;
			}
			finally
			{
				if (!initialized)
				{
					base.Dispose(true);
				}
			}
		}

		public ForgeTypeId GetParameterTypeId()
		{
			return _cacheParameterTypeId.Value;
		}

		public ForgeTypeId GetTypeId()
		{
			return _cacheTypeId.Value;
		}

		[HandleProcessCorruptedStateExceptions]
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
	}

}
