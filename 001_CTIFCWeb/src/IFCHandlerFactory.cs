/*
 * Routes HTTP requests whose URL names one of four IFC server object extensions followed by .agsx
 * to an IFCSOEHandler, and passes all other requests to the wrapped HandlerFactory. For a matching
 * URL it splits off the base URL and path info, takes the catalog configuration from the request
 * cache or from Utility, and resolves a ServiceInfo through a process-wide cache keyed by the
 * lower-cased, URL-decoded service path. Handlers it created are disposed on release; the others
 * go back to the wrapped factory.
 */
using System;
using System.Collections.Generic;
using System.Web;
using ESRI.ArcGIS.WebServices;
using System.Collections;
using System.Text.RegularExpressions;

namespace CT.IFC.Web
{
    public class IFCHandlerFactory : IHttpHandlerFactory
    {
        private HandlerFactory m_wrappedFactory = new HandlerFactory();

        private static Regex CACHE_KEY_RESOLVER = new Regex("http[s]?\\://[^/]*(/.*)\\.agsx", RegexOptions.IgnoreCase);

        /// <summary>
        /// Case-sensitive and unanchored. Group 1 runs up to the extension name, group 2 is an
        /// optional path plus .agsx, and anything after that, such as a query string, is ignored.
        /// </summary>
        private static Regex EXTENSION_REGEX = new Regex("(.*/(?:EchoService|InspireViewService|InspireFeatureDownloadService|InspirePredefinedDatasetDownloadService))((?:/.*)?(?:\\.agsx)).*");


        #region IHttpHandlerFactory Members

        public IHttpHandler GetHandler(HttpContext context, String requestType, String url, String pathTranslated)
        {
            HttpRequest request = context.Request;
            String requestUrl = request.Url.AbsoluteUri;
            if (IsIFCExtensionUrl(requestUrl))
            {
                String baseUrl = null;
                String pathInfo = null;
                GetBaseURLAndPathInfo(requestUrl, out baseUrl, out pathInfo);
                CatalogConfig cfg = context.Cache["config"] as CatalogConfig;
                if (cfg == null)
                {
                    cfg = Utility.GetCatalogConfig(context);
                }
                ServiceInfo serviceInfo = FindServiceInfo(cfg, baseUrl, context);
                if (serviceInfo == null)
                {
                    // An unknown or invalid service yields a null handler for the request.
                    return null;
                }
                return new IFCSOEHandler(serviceInfo, cfg.m_server, baseUrl, pathInfo);
            }

            return m_wrappedFactory.GetHandler(context, requestType, url, pathTranslated);
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
            IFCSOEHandler ifcHandler = handler as IFCSOEHandler;
            if (ifcHandler != null)
            {
                ifcHandler.Dispose();
            }
            else
            {
                m_wrappedFactory.ReleaseHandler(handler);
            }
        }

        #endregion

        private ServiceInfo FindServiceInfo(CatalogConfig cfg, String baseUrl, HttpContext ctx)
        {
            String cacheKeyIdentifier = "services";
            Hashtable ifcServices = (Hashtable)HttpRuntime.Cache[cacheKeyIdentifier];
            if (ifcServices == null)
            {
                // Synchronized, as requests for services not yet cached add to it at the same time.
                ifcServices = Hashtable.Synchronized(new Hashtable());
                // Ten-second sliding expiration: the whole table is dropped once no request has
                // read it for ten seconds, so services are looked up again after that.
                HttpRuntime.Cache.Insert(cacheKeyIdentifier, ifcServices, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new TimeSpan(0, 0, 10));
            }
            Match match = CACHE_KEY_RESOLVER.Match(baseUrl);
            String extensionPath = match.Groups[1].Value;
            extensionPath = Regex.Replace(extensionPath, "/+", "/");
            // Removes the application path and the slash after it; for application path "/app" and
            // "/app/folder/Svc/MapServer/EchoService" this gives
            // "folder/Svc/MapServer/EchoService". At the site root only the one slash is removed.
            String path = extensionPath.Remove(0, ctx.Request.ApplicationPath.TrimEnd('/').Length+1);
            String decodedPath = ctx.Server.UrlDecode(path);
            ServiceInfo serviceInfo = (ServiceInfo)ifcServices[decodedPath.ToLower()];
            if (serviceInfo == null)
            {
                serviceInfo = new ServiceInfo(decodedPath, ctx);
                // When the ServiceInfo built from the path does not report an IFC extension type,
                // its fields are taken from the URL segments instead: four segments mean
                // folder/name/type/extension, otherwise name/type/extension. Example:
                // "folder/Svc/MapServer/EchoService" gives ServerObjectName "folder/Svc", type
                // "MapServer" and extension "EchoService".
                if (!IsIFCExtension(serviceInfo.ServerObjectExtensionType))
                {
                    String[] segments = path.Split(new Char[] { '/' });
                    serviceInfo.FolderName = segments.Length == 4 ? segments[0] : "";
                    serviceInfo.ServerObjectName = segments.Length == 4 ? segments[1] : segments[0];
                    serviceInfo.ServerObjectType = segments.Length == 4 ? segments[2] : segments[1];
                    serviceInfo.ServerObjectExtensionType = segments.Length == 4 ? segments[3] : segments[2];
                    serviceInfo.Url = ctx.Request.ApplicationPath.TrimEnd('/') + "/" + decodedPath;
                    serviceInfo.Type = serviceInfo.ServerObjectExtensionType;
                    serviceInfo.IsServiceCatalog = false;

                    if (!String.IsNullOrEmpty(serviceInfo.FolderName))
                    {
                        serviceInfo.ServerObjectName = serviceInfo.FolderName + '/' + serviceInfo.ServerObjectName;
                    }
                }

                // Only valid services are cached; an invalid one is built again on each request.
                if (!serviceInfo.IsValid(cfg.m_server, ctx))
                {
                    return null;
                }
                ifcServices[decodedPath.ToLower()] = serviceInfo;
            }

            return serviceInfo;
        }

        private Boolean IsIFCExtension(string soeType)
        {
            switch (soeType)
            {
                case "InspireViewService":
                case "EchoService":
                case "InspirePredefinedDatasetDownloadService":
                case "InspireFeatureDownloadService":
                    return true;
            }
            return false;
        }

        private Boolean IsIFCExtensionUrl(String url)
        {
            return EXTENSION_REGEX.IsMatch(url);
        }

        private void GetBaseURLAndPathInfo(String url, out String baseURL, out String pathInfo)
        {
            Match match = EXTENSION_REGEX.Match(url);
            if (match.Success)
            {
                baseURL = String.Format("{0}.agsx", match.Groups[1].Value);
                // Example: ".../MapServer/EchoService/layers/list.agsx?f=json" gives base URL
                // ".../MapServer/EchoService.agsx" and path info "/layers"; a URL ending in
                // "EchoService.agsx" gives empty path info.
                pathInfo = Regex.Replace(match.Groups[2].Value, "(?:/list)?\\.agsx", "");
            }
            else
            {
                baseURL = "";
                pathInfo = "";
            }
        }
    }
}
