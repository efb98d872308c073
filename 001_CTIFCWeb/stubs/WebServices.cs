// Stand-in for ArcGIS Server's web services (ESRI.ArcGIS.WebServices), which can't be had here:
// only the members CT.IFC.Web calls. The server's settings and catalog come from services.config
// in the web application's root.
using System;
using System.IO;
using System.Web;
using System.Xml;
using ESRI.ArcGIS.ADF;
using ESRI.ArcGIS.ADF.Connection.AGS;

namespace ESRI.ArcGIS.WebServices
{
    /// <summary>
    /// The server's own handler factory; its handler answers every request with a short plain-text
    /// reply that names the requested path.
    /// </summary>
    public class HandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, String requestType, String url, String pathTranslated)
        {
            return new ServicesHandler();
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }

        private class ServicesHandler : IHttpHandler
        {
            public void ProcessRequest(HttpContext context)
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write("ArcGIS Server stand-in: web services handler for " + context.Request.Path);
            }

            public bool IsReusable
            {
                get { return true; }
            }
        }
    }

    public class CatalogConfig
    {
        public ServerDef m_server;
    }

    public class ServerDef
    {
        public bool m_impersonate;
        public Identity m_identity;
        /// <summary>The services element of services.config: the map services and their extensions.</summary>
        internal XmlElement m_catalog;
    }

    public static class Utility
    {
        /// <summary>
        /// Reads services.config: &lt;services impersonate="true|false"&gt; with an optional
        /// &lt;identity user="" password="" domain=""/&gt; and the catalog of services.
        /// </summary>
        public static CatalogConfig GetCatalogConfig(HttpContext context)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "services.config"));
            ServerDef server = new ServerDef();
            server.m_catalog = doc.DocumentElement;
            server.m_impersonate = server.m_catalog.GetAttribute("impersonate") == "true";
            XmlElement identity = server.m_catalog["identity"];
            if (identity != null)
            {
                server.m_identity = new Identity(identity.GetAttribute("user"), identity.GetAttribute("password"), identity.GetAttribute("domain"));
            }
            CatalogConfig cfg = new CatalogConfig();
            cfg.m_server = server;
            return cfg;
        }

        public static AGSServerConnection GetAGSConnection(ServerDef server, bool isAdmin)
        {
            return new AGSServerConnection(server.m_catalog);
        }

        /// <summary>The stand-in server has no token security.</summary>
        public static bool RequiresTokens()
        {
            return false;
        }
    }

    /// <summary>
    /// A service named by a request path; the handler factory fills in the fields for extension
    /// paths.
    /// </summary>
    public class ServiceInfo
    {
        public ServiceInfo(String path, HttpContext context)
        {
        }

        public String FolderName { get; set; }
        public String ServerObjectName { get; set; }
        public String ServerObjectType { get; set; }
        public String ServerObjectExtensionType { get; set; }
        public String Url { get; set; }
        public String Type { get; set; }
        public bool IsServiceCatalog { get; set; }

        /// <summary>
        /// Checks only that a service is named; whether the server has it is found out when its
        /// context is created.
        /// </summary>
        public bool IsValid(ServerDef server, HttpContext context)
        {
            return !String.IsNullOrEmpty(ServerObjectName) && !String.IsNullOrEmpty(ServerObjectType);
        }
    }

    /// <summary>
    /// Linux has no Windows logon to take on: the stand-in accepts an identity that names a user
    /// and leaves the thread's identity as it is.
    /// </summary>
    public class Impersonation
    {
        private Identity m_identity;

        public void IdentityObject(Identity identity)
        {
            m_identity = identity;
        }

        public bool Impersonate()
        {
            return !String.IsNullOrEmpty(m_identity.UserName);
        }

        public void UndoImpersonation()
        {
            m_identity = null;
        }
    }
}
