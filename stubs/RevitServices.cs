// Stand-in for the host program's API: external services (Autodesk.Revit.DB.ExternalService),
// the language list (Autodesk.Revit.ApplicationServices) and appearance assets
// (Autodesk.Revit.DB.Visual). It is not the host program.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// Revit's LanguageType enumeration has many more languages than these three, so the numbers
    /// behind these names need not match Revit's.
    /// </summary>
    public enum LanguageType { English_USA, French, German }
}

namespace Autodesk.Revit.DB.Visual
{
    /// <summary>An appearance asset: named properties (colours as double[4], texts, numbers) and,
    /// under a property's name, the asset connected to it, such as a bitmap.</summary>
    public class Asset
    {
        public Asset(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// This stub holds properties as plain values in a dictionary, whereas Revit's Asset
        /// exposes them as AssetProperty objects found by index or by name.
        /// </summary>
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public IDictionary<string, Asset> ConnectedAssets { get; } = new Dictionary<string, Asset>();
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public interface IExternalServer
    {
        Guid GetServerId();
    }

    public class ExternalServiceId
    {
        public ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId DuctFittingAndAccessoryPressureDropService { get; } = new ExternalServiceId(new Guid("0ac0a7a1-0000-4000-8000-000000000001"));
            public static ExternalServiceId PipeFittingAndAccessoryPressureDropService { get; } = new ExternalServiceId(new Guid("0ac0a7a1-0000-4000-8000-000000000002"));
        }
    }

    public class ExternalService
    {
        private readonly Dictionary<Guid, IExternalServer> m_servers = new Dictionary<Guid, IExternalServer>();
        public void AddServer(IExternalServer server) => m_servers[server.GetServerId()] = server;
        public IExternalServer GetServer(Guid serverId) => m_servers.TryGetValue(serverId, out var s) ? s : null;
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<ExternalServiceId, ExternalService> s_services = new Dictionary<ExternalServiceId, ExternalService>
        {
            { ExternalServices.BuiltInExternalServices.DuctFittingAndAccessoryPressureDropService, new ExternalService() },
            { ExternalServices.BuiltInExternalServices.PipeFittingAndAccessoryPressureDropService, new ExternalService() },
        };
        public static ExternalService GetService(ExternalServiceId serviceId) => s_services.TryGetValue(serviceId, out var s) ? s : null;
    }
}
