using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using log4net;
using System;
using System.Collections.Generic;

namespace RVT2LMV
{
    // ParamDefManager implementation

    /// <summary>
    /// the utility class to process the Parameter Information
    /// </summary>
    public class ParamDefManager : IParamDefManager, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ParamDefManager));
        /// <summary>
        /// cache of Param Definition Proxy
        /// </summary>
        private Dictionary<ElementId, DefinitionProxy> _cache;

        /// <summary>
        /// cache of Parameter English Name
        /// </summary>
        private Dictionary<ElementId, string> _cacheEnglishName;

        /// <summary>
        /// cache of Parameter Localized Name
        /// </summary>
        private Dictionary<ElementId, string> _cacheLocalizedName;

        /// <summary>
        /// cache of Parameter Group Name
        /// </summary>
        private Dictionary<ElementId, string> _cacheGroupName;

        /// <summary>
        /// clear
        /// </summary>
        public virtual void Clear()
        {
            // Disposes the cached proxies, then drops all four caches. Each one is rebuilt empty on
            // its next lookup.
            ReleaseUnmanagedResources();
            Clear(ref _cache);
            Clear(ref _cacheEnglishName);
            Clear(ref _cacheLocalizedName);
            Clear(ref _cacheGroupName);
        }

        /// <summary>
        /// clear the data cache, and dispose it
        /// </summary>
        /// <typeparam name="TKey">the key type of the dictionary</typeparam>
        /// <typeparam name="TValue">the value type of the dictionary</typeparam>
        /// <param name="cache">the dictionary that we want to be cleared</param>
        private void Clear<TKey, TValue>(ref Dictionary<TKey, TValue> cache)
        {
            if (cache != null)
            {
                if (cache is IDisposable disp)
                {
                    disp.Dispose();
                }
                // Nulls the caller's field through ref, so the getters' lazy creation starts a
                // fresh dictionary.
                cache = null;
            }
        }

        /// <summary>
        /// the constructor
        /// </summary>
        public ParamDefManager()
        {
            // Caches start null and are created on first use. The localized and group caches are
            // null by default as well.
            _cache = null;
            _cacheEnglishName = null;
        }

        /// <summary>
        /// release unmanaged resources
        /// </summary>
        private void ReleaseUnmanagedResources()
        {
            if (_cache != null)
            {
                // Disposes each cached proxy, and also its key when the key type is disposable.
                // The three name caches are left as they are.
                foreach (ElementId key in _cache.Keys)
                {
                    DefinitionProxy proxy = _cache[key];
                    proxy?.Dispose();
                    if (key is IDisposable dkey)
                    {
                        dkey.Dispose();
                    }
                }
                (_cache as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// the virtual function to deal with the disposing of the object
        /// </summary>
        /// <param name="disposing">true for disposing object, false for not</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseUnmanagedResources();
            }
        }

        /// <summary>
        /// dispose the object, release the _cache
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// get the DefinitionProxy matching with a parameter
        /// this function might return null
        /// </summary>
        /// <param name="param">the parameter</param>
        /// <returns>the proxy of the definition</returns>
        public virtual DefinitionProxy GetParamDef(Parameter param)
        {
            if (param == null)
                return null;

            if (_cache == null)
                _cache = new Dictionary<ElementId, DefinitionProxy>();

            // Proxies are keyed by the parameter's Id, so parameters sharing an Id get the same
            // proxy.
            ElementId key = param.Id;
            if (!_cache.ContainsKey(key))
            {
                Autodesk.Revit.DB.Definition definition = param.Definition;
                // A missing definition is not cached, so such a parameter is checked again on
                // every call.
                if (definition == null)
                    return null;
                // Internal definitions get the derived proxy so that GetEnglishName can reach
                // their BuiltInParameter.
                if (definition is InternalDefinition internalDefinition)
                {
                    _cache[key] = new InternalDefinitionProxy(internalDefinition);
                }
                else
                {
                    _cache[key] = new DefinitionProxy(param.Definition);
                }
            }
            return _cache[key];
        }

        /// <summary>
        /// get the English name of the parameter definition
        /// this process is normally slow, so we use cache to keep it
        /// </summary>
        /// <param name="paramId">the element id of the parameter</param>
        /// <param name="defProxy">the parameter</param>
        /// <returns>the English name</returns>
        public virtual string GetEnglishName(ElementId paramId, DefinitionProxy defProxy)
        {
            // Names are cached under the paramId passed in, not under defProxy. The first proxy
            // seen for an id fixes the name returned for that id from then on.
            if (defProxy == null)
                return null;
            if (_cacheEnglishName == null)
                _cacheEnglishName = new Dictionary<ElementId, string>();

            if (!_cacheEnglishName.ContainsKey(paramId))
            {
                string str = null;
                // Internal definitions get the English_USA label of their built-in parameter. Any
                // other definition falls back to its Name as is.
                if (defProxy is InternalDefinitionProxy internalProxy)
                {
                    str = LabelUtils.GetLabelFor(internalProxy.BuiltInParameter, LanguageType.English_USA);
                }
                else
                {
                    str = defProxy.Name;
                }
                // A null name is cached too, so it is not looked up again.
                _cacheEnglishName[paramId] = str;
                return str;
            }
            return _cacheEnglishName[paramId];
        }

        /// <summary>
        /// get the localized ({current language}) name of the parameter definition
        /// </summary>
        /// <param name="paramId"></param>
        /// <param name="defProxy"></param>
        /// <returns></returns>
        public virtual string GetLocalizedName(ElementId paramId, DefinitionProxy defProxy) 
        {
            if (defProxy == null)
                return null;
            if (_cacheLocalizedName == null)
                _cacheLocalizedName = new Dictionary<ElementId, string>();

            if (!_cacheLocalizedName.ContainsKey(paramId))
            {
                // The definition's own Name is taken as the localized name, with no language
                // passed.
                string str = defProxy.Name;
                _cacheLocalizedName[paramId] = str;
                return str;
            }
            return _cacheLocalizedName[paramId];
        }

        /// <summary>
        /// get the group name of the parameter definition
        /// </summary>
        /// <param name="paramId"></param>
        /// <param name="defProxy"></param>
        /// <returns></returns>
        public virtual string GetGroupName(ElementId paramId, DefinitionProxy defProxy)
        {
            if (defProxy == null)
                return null;
            if (_cacheGroupName == null)
                _cacheGroupName = new Dictionary<ElementId, string>();

            if (!_cacheGroupName.ContainsKey(paramId))
            {
                // No language is given here, unlike the English lookup for internal definitions.
                string str = LabelUtils.GetLabelFor(defProxy.ParameterGroup);
                _cacheGroupName[paramId] = str;
                return str;
            }
            return _cacheGroupName[paramId];
        }
    }
}
