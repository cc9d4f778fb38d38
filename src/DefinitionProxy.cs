using Autodesk.Revit;
using Autodesk.Revit.DB;
using System;
using System.Linq;

namespace RVT2LMV
{
    /// <summary>
    /// a proxy of definition, as a cache mechanism
    /// </summary>
    public class DefinitionProxy : IDisposable
    {
        /// <summary>
        /// definition that we want to map
        /// </summary>
        protected Definition _definition;

        /// <summary>
        /// cache name
        /// </summary>
        protected Lazy<String> _cacheName;

        /// <summary>
        /// cache the parameter group
        /// </summary>
        protected Lazy<BuiltInParameterGroup> _cacheParameterGroup;

        /// <summary>
        /// cache te return from GetDataType
        /// </summary>
        protected Lazy<ForgeTypeId> _cacheDataType;

        /// <summary>
        /// cache the group type id
        /// </summary>
        protected Lazy<ForgeTypeId> _cacheGroupTypeId;

        /// <summary>
        /// function to initialize name
        /// </summary>
        /// <returns>the name of the definition</returns>
        protected String InitializeName()
        {
            // Runs only on the first read of Name. It dereferences _definition, so that first read
            // must come before Dispose sets the field to null.
            return _definition.Name;
        }

        /// <summary>
        /// function to initialize the parameter group
        /// </summary>
        /// <returns>parameter group, built in parameter group</returns>
        protected BuiltInParameterGroup InitializeParameterGroup()
        {
            // The same rule applies to each initializer: its first run must come before Dispose.
            return _definition.ParameterGroup;
        }

        /// <summary>
        /// function to initialize the return of the GetDataType
        /// </summary>
        /// <returns>datatype, might be built in type, or be custom</returns>
        protected ForgeTypeId InitializeDataType()
        {
            return _definition.GetDataType();
        }

        /// <summary>
        /// function to initialize the return of GetGroupType
        /// </summary>
        /// <returns>group type id</returns>
        protected ForgeTypeId InitializeGroupTypeId()
        {
            return _definition.GetGroupTypeId();
        }

        /// <summary>
        /// the constructor
        /// </summary>
        /// <param name="definition">the definition that we want to map, as a proxy</param>
        public DefinitionProxy(Definition definition)
        {
            _definition = definition;
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            // Nothing is read from the definition yet. Each value is fetched on its first access,
            // and that result is returned from then on, even after Dispose.
            _cacheName = new Lazy<string>(InitializeName);
            _cacheParameterGroup = new Lazy<BuiltInParameterGroup>(InitializeParameterGroup);
            _cacheDataType = new Lazy<ForgeTypeId>(InitializeDataType);
            _cacheGroupTypeId = new Lazy<ForgeTypeId>(InitializeGroupTypeId);
        }

        /// <summary>
        /// release unmanaged resources
        /// </summary>
        private void ReleaseUnmanagedResources()
        {
            // The definition is disposed only if its runtime type implements IDisposable;
            // otherwise it is just dropped.
            if (_definition is IDisposable disp)
            {
                disp.Dispose();
            }
            // From here on, Definition returns null, and any cached value not yet read can no
            // longer be initialized.
            _definition = null;
        }

        /// <summary>
        /// the definition that we want to map to
        /// </summary>
        public Definition Definition => _definition;

        /// <summary>
        /// the name of the definition
        /// </summary>
        public String Name => _cacheName.Value;

        /// <summary>
        /// the parameter group of the definition
        /// </summary>
        public BuiltInParameterGroup ParameterGroup => _cacheParameterGroup.Value;

        /// <summary>
        /// Gets the data type that represents the definition.
        /// This defines the types of value that a parameter created from this definition can represent for calculations.
        /// </summary>
        /// <returns>
        /// The data type that represents the definition.
        /// </returns>
        public ForgeTypeId GetDataType()
        {
            return _cacheDataType.Value;
        }

        /// <summary>
        /// Gets a grouping of defined types in the API
        /// </summary>
        /// <returns>A Group for this definition</returns>
        public ForgeTypeId GetGroupTypeId()
        {
            return _cacheGroupTypeId.Value;
        }
        /// <summary>
        /// the virtual function to deal with the disposing of the object
        /// </summary>
        /// <param name="disposing">true for disposing object, false for not</param>
        protected virtual void Dispose(bool disposing)
        {
            // The definition is released only by an explicit Dispose call; a false argument leaves
            // it untouched.
            if (disposing)
            {
                ReleaseUnmanagedResources();
            }
        }

        /// <summary>
        /// Dispose the object, release the definition
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Lets a derived type with a finalizer skip finalization once cleanup has run.
            GC.SuppressFinalize(this);
        }
    }
}
