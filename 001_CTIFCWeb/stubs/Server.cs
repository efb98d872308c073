// Stand-in for ArcGIS Server's server object API (ESRI.ArcGIS.Server), which can't be had here:
// the interfaces CT.IFC.Web calls, and a server that runs in this process and serves the map
// services and extensions that services.config lists, each extension an echo.
using System;
using System.Xml;

namespace ESRI.ArcGIS.Server
{
    public interface IServerObjectManager
    {
        IServerContext CreateServerContext(String name, String type);
    }

    public interface IServerContext
    {
        IServerObject ServerObject { get; }
        void ReleaseContext();
    }

    public interface IServerObject
    {
    }

    public interface IServerObjectExtensionManager
    {
        IServerObjectExtension FindExtensionByTypeName(String name);
    }

    public interface IServerObjectExtension
    {
    }

    internal class ServerObjectManager : IServerObjectManager
    {
        private XmlElement m_catalog;

        public ServerObjectManager(XmlElement catalog)
        {
            m_catalog = catalog;
        }

        /// <summary>Throws for a service that services.config does not list.</summary>
        public IServerContext CreateServerContext(String name, String type)
        {
            foreach (XmlElement service in m_catalog.GetElementsByTagName("service"))
            {
                if (String.Equals(service.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(service.GetAttribute("type"), type, StringComparison.OrdinalIgnoreCase))
                {
                    return new ServerContext(service);
                }
            }
            throw new ArgumentException("No " + type + " service named " + name);
        }
    }

    /// <summary>A context on one service; it is its server object too.</summary>
    internal class ServerContext : IServerContext, IServerObject, IServerObjectExtensionManager
    {
        private XmlElement m_service;

        public ServerContext(XmlElement service)
        {
            m_service = service;
        }

        public IServerObject ServerObject
        {
            get { return this; }
        }

        public void ReleaseContext()
        {
            m_service = null;
        }

        /// <summary>Throws for an extension that the service's entry does not list.</summary>
        public IServerObjectExtension FindExtensionByTypeName(String name)
        {
            foreach (XmlElement extension in m_service.GetElementsByTagName("extension"))
            {
                if (extension.GetAttribute("type") == name)
                {
                    return new EchoExtension();
                }
            }
            throw new ArgumentException("Service " + m_service.GetAttribute("name") + " has no extension " + name);
        }
    }
}
