using System;
using System.Collections.Generic;
using System.Web;
using ESRI.ArcGIS.WebServices;
using de.brasavan.IFC.API;
using ESRI.ArcGIS.Server;
using System.Net;
using System.Threading;
using ESRI.ArcGIS.ADF;
using System.Diagnostics;
using System.IO;
using ESRI.ArcGIS.ADF.Connection.AGS;

namespace CT.IFC.Web
{
    /// <summary>
    /// Forwards one request to a map server extension: the request body flows into inputChunks on a
    /// pool thread, the extension's answer flows out through outputChunks on a second pool thread,
    /// and the calling thread drives the extension between them.
    /// </summary>
    public class IFCSOEHandler : IHttpHandler, IDisposable
    {
        private ServiceInfo m_serviceInfo = null;
        private ServerDef m_server = null;
        private String m_baseURL = null;
        private String m_pathInfo = null;

        public IFCSOEHandler(ServiceInfo service, ServerDef server, String baseUrl, String pathInfo)
        {
            m_server = server;
            m_serviceInfo = service;
            m_baseURL = baseUrl;
            m_pathInfo = pathInfo;
        }

        /// <summary>
        /// Only clears references; the connection and context are released per request in
        /// ProcessRequest, not here.
        /// </summary>
        public void Dispose()
        {
            if (m_serviceInfo != null)
            {
                m_server = null;
                m_serviceInfo = null;
                m_pathInfo = null;
                m_baseURL = null;
            }
        }

        /// <summary>
        /// Call the SOE object method and write the response out to the http rest call.
        /// </summary>
        /// <param name="context">The http context object that contains the request
        /// and response http information.</param>
        public virtual void ProcessRequest(HttpContext context)
        {
            // Both catch blocks only set status and description, and only while output is still
            // buffered: once the response body has started streaming its headers are sent, and a
            // failure cannot change what the client already received.
            try
            {
                // Get the connection information
                Impersonation impersonation = Impersonate(m_server);
                // Impersonation is undone in the finally below even when getting the connection
                // throws, so the request thread never keeps the configured identity.
                try
                {
                    AGSServerConnection con = Utility.GetAGSConnection(m_server, false);
                    try
                    {
                        NetworkServiceRemoteHelper helper = new NetworkServiceRemoteHelper(con, m_serviceInfo);
                        ProcessIFCRequest(helper, context, m_serviceInfo);
                    }
                    finally
                    {
                        // release agsserverconnection and ags.serverobjectmanager object
                        // this is important since once MGS connection object goes out of scope, it cannot 
                        // be released as the resource may be used by other thread
                        // however there is no harm as MGS object is just a proxy object. GC will take care of 
                        // releasing the proxy.
                        ESRI.ArcGIS.ADF.ComReleaser.ReleaseCOMObject(con.ServerObjectManager);
                        // The server object manager is released before the connection is disposed
                        // and released, the order the shown code keeps.
                        con.Dispose();
                        ESRI.ArcGIS.ADF.ComReleaser.ReleaseCOMObject(con);
                    }
                }
                finally
                {
                    ReleaseImpersonating(impersonation);
                }
            }
            catch (HttpException httpException)
            {
                // set the http status code and description of the HTTP response to be
                // the same as the HTTP exception caught by this handler so that http clients get
                // nice http error codes
                if (context.Response.BufferOutput)
                {
                    context.Response.StatusCode = httpException.GetHttpCode();
                    context.Response.StatusDescription = httpException.Message;
                }
            }
            catch (Exception ex)
            {
                // set the http status code and description of the HTTP response to be
                // 500 - Internal server error so that any http clients can get a
                // web server error.
                if (context.Response.BufferOutput)
                {
                    context.Response.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
                    context.Response.StatusDescription = ex.Message;
                }
            }
        }

        /// <summary>
        /// Returns null when the server is not set to impersonate; ReleaseImpersonating accepts
        /// that null.
        /// </summary>
        private Impersonation Impersonate(ServerDef server)
        {
            if (server.m_impersonate)
            {
                if (server.m_identity == null)
                {
                    throw new HttpException((int)HttpStatusCode.InternalServerError, "No identity specified in services.config file.");
                }

                Impersonation impersonation = new Impersonation();
                impersonation.IdentityObject(server.m_identity);

                if (!impersonation.Impersonate())
                {
                    throw new HttpException((int)HttpStatusCode.InternalServerError, "Problem with identity specified in services.config file.");
                }

                return impersonation;
            }

            return null;
        }

        private void ReleaseImpersonating(Impersonation impersonation)
        {
            if (impersonation != null)
            {
                impersonation.UndoImpersonation();
            }
        }

        #region IHttpHandler Members

        /// <summary>
        /// Processes the given ifc service request
        /// </summary>
        /// <param name="ifcServiceHelper">helper giving access to the ifc network service</param>
        /// <param name="ctx">incoming http context</param>
        /// <param name="serviceInfo">information about the requested service</param>
        private void ProcessIFCRequest(NetworkServiceRemoteHelper ifcServiceHelper, HttpContext ctx, ServiceInfo serviceInfo)
        {
            HttpRequest request = ctx.Request;
            HttpResponse response = ctx.Response;
            // TrimEnd removes any trailing run of the characters '.', 'a', 'g', 's', 'x', not the
            // literal suffix, so a base name ending in one of those letters loses it too; for
            // example "Services.agsx" becomes "Service".
            string baseURL = m_baseURL.TrimEnd(".agsx".ToCharArray());
            string pathInfo = m_pathInfo;

            string method = request.HttpMethod;

            string[] headers = CollectHeader(request);
            string contentType = request.ContentType;
            string[] query = new String[] {};
            // Query parameters are passed only for GET or form-encoded bodies; other requests send
            // an empty array.
            if ("GET".Equals(method, StringComparison.InvariantCultureIgnoreCase) || (contentType!=null && contentType.Contains("x-www-form")))
            {
                query = CollectQuery(request);
            }
            // The chunk sizes are independent of the 128, 256 and 1024 byte read buffers used
            // below; ChunkStream regroups whatever is written into chunks of its own size.
            ChunkStream inputChunks = new ChunkStream(1024, Int32.MaxValue);
            ChunkStream outputChunks = new ChunkStream(256, Int32.MaxValue);
            Stream requestContent = request.InputStream;
            // FinishWriting in the finally always queues the empty end marker, even after a read
            // error, so the reader waiting in IsReadChunkAvailable or Read never blocks forever.
            WaitCallback contentFetcher = delegate(Object state)
            {
                try
                {
                    if (requestContent != null)
                    {
                        byte[] buffer = new byte[128];
                        int read = -1;
                        while ((read = requestContent.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            inputChunks.Write(buffer, 0, read);
                        }
                    }
                }
                catch (IOException ioe)
                {
                    Trace.TraceError("error reading request input stream:{0}", ioe);
                }
                catch (ObjectDisposedException)
                {
                    // The handler closed inputChunks without reading the whole body.
                }
                finally
                {
                    inputChunks.FinishWriting();
                    if (requestContent != null)
                    {
                        requestContent.Close();
                    }
                }
            };

            ThreadPool.QueueUserWorkItem(contentFetcher);

            Object responseWritingFinishedLock = new Object();
            bool responseWritingFinished = false;
            // This thread blocks in IsReadChunkAvailable until the first response chunk or the end
            // marker arrives; if only the end marker comes, output buffering is left on and
            // nothing is streamed.
            ThreadPool.QueueUserWorkItem(delegate(Object state)
            {
                try
                {
                    if (outputChunks.IsReadChunkAvailable())
                    {
                        // Buffering is switched off only once real content exists, so response
                        // headers set by the extension are already added before the first flush
                        // sends them.
                        response.BufferOutput = false;
                        Stream responseOutputStream = response.OutputStream;
                        try
                        {
                            try
                            {
                                byte[] buffer = new byte[256];
                                int read = -1;
                                // Stops early when the client disconnects; the remaining chunks
                                // are abandoned by Close in the finally.
                                while ((read = outputChunks.Read(buffer, 0, buffer.Length)) > 0 && response.IsClientConnected)
                                {
                                    responseOutputStream.Write(buffer, 0, read);
                                    responseOutputStream.Flush();
                                }
                            }
                            catch (IOException ioe)
                            {
                                Trace.TraceError("error writing output stream:{0}", ioe);
                            }
                        }
                        finally
                        {
                            outputChunks.Close();
                            responseOutputStream.Flush();
                            responseOutputStream.Close();
                        }
                    }
                }
                finally
                {
                    // Signalled in a finally so the request thread waiting below always wakes,
                    // whatever happened during writing.
                    lock (responseWritingFinishedLock)
                    {
                        responseWritingFinished = true;
                        Monitor.PulseAll(responseWritingFinishedLock);
                    }
                }
            });

            // Blocks until the request body has produced its first chunk or its end marker, so the
            // extension is not called before the body has started.
            inputChunks.IsReadChunkAvailable();
            try
            {
                ifcServiceHelper.WithNetworkService(delegate(NetworkService service)
                {
                    // The call order matters: processRequest, then every body chunk, then an empty
                    // chunk as end marker, then headers, then content.
                    service.processRequest(baseURL, pathInfo, method, headers, query);
                    // transfer remote request body content
                    if (inputChunks.IsReadChunkAvailable())
                    {
                        try
                        {
                            byte[] cbuf = new byte[1024];
                            int cread = -1;
                            while ((cread = inputChunks.Read(cbuf, 0, cbuf.Length)) > 0)
                            {
                                byte[] chunk = null;
                                // A full buffer is passed as is; a partial read is copied so the
                                // extension gets an array of exactly the bytes read.
                                if (cread == cbuf.Length)
                                {
                                    chunk = cbuf;
                                }
                                else
                                {
                                    chunk = new byte[cread];
                                    Array.Copy(cbuf, 0, chunk, 0, cread);
                                }
                                service.addRequestContentChunk(chunk);
                            }
                        }
                        finally
                        {
                            inputChunks.Close();
                        }
                    }
                    // tell we have finished
                    service.addRequestContentChunk(new byte[0]);

                    string[] rheaders = service.getResponseHeaders();
                    // Headers come as a flat name/value array; ci is advanced twice per pass, so
                    // an odd-length array would index past the end.
                    for (int ci = 0; ci < rheaders.Length; ci++)
                    {
                        string key = rheaders[ci++];
                        string val = rheaders[ci];
                        // The pseudo header HTTP_STATUS carries the status code instead of being
                        // sent as a header; int.Parse throws on a value that is not a number.
                        if (key.Equals("HTTP_STATUS"))
                        {
                            response.StatusCode = int.Parse(val);
                        }
                        else
                        {
                            response.AddHeader(key, val);
                        }
                    }

                    try
                    {
                        byte[] rcontent;
                        // A null or empty chunk ends the response body.
                        while ((rcontent = service.getResponseContentChunk()) != null
                            && rcontent.Length > 0)
                        {
                            outputChunks.Write(rcontent, 0, rcontent.Length);
                        }
                    }
                    finally
                    {
                        // yet another convenient implicit flush action
                        outputChunks.FinishWriting();
                    }
                });
            }
            finally
            {
                // Closing the input marks it closed, which stops a reader that is still between
                // chunks.
                inputChunks.Close();
                // Also when the extension failed, the writer gets the end marker and is waited
                // for, so it no longer writes to the response once this returns.
                outputChunks.FinishWriting();
                // Wait in a loop so a pulse that came before this thread reached Wait, or a
                // spurious wakeup, is handled through the flag.
                lock (responseWritingFinishedLock)
                {
                    while (!responseWritingFinished)
                    {
                        Monitor.Wait(responseWritingFinishedLock);
                    }
                }
                outputChunks.Close();
            }
        }

        /// <summary>
        /// Flattens into name, value pairs in the same layout the extension uses for headers.
        /// </summary>
        private string[] CollectQuery(HttpRequest request)
        {
            List<String> query = new List<String>();
            foreach (string name in request.QueryString)
            {
                string val = request.QueryString[name];
                query.Add(name);
                query.Add(val);
            }
            return query.ToArray();
        }

        private string[] CollectHeader(HttpRequest request)
        {
            List<String> headers = new List<String>();
            foreach (string name in request.Headers)
            {
                string val = request.Headers[name];
                headers.Add(name);
                headers.Add(val);
            }

            return headers.ToArray();
        }

        /// <summary>
        /// Indicates whether this instance of the handler is reusable.
        /// </summary>
        /// <returns>true</returns>
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        #endregion
    }

    class NetworkServiceRemoteHelper
    {
        private ServiceInfo m_serviceInfo;
        private AGSServerConnection m_con;

        public NetworkServiceRemoteHelper(AGSServerConnection con, ServiceInfo serviceInfo)
        {
            m_con = con;
            m_serviceInfo = serviceInfo;
        }

        public void WithNetworkService(NetworkServiceHandler handlerClosure)
        {
            ESRI.ArcGIS.Server.IServerObjectManager sobjMgr = m_con.ServerObjectManager;

            ESRI.ArcGIS.Server.IServerContext sobjCtxt = CreateServerContext(sobjMgr, m_serviceInfo); 
            try
            {
                // Get a reference to the extension object through the serverobject

                ESRI.ArcGIS.Server.IServerObject sobj = sobjCtxt.ServerObject;

                ESRI.ArcGIS.Server.IServerObjectExtensionManager soemgr = (ESRI.ArcGIS.Server.IServerObjectExtensionManager)sobj;

                ESRI.ArcGIS.Server.IServerObjectExtension soe = (ESRI.ArcGIS.Server.IServerObjectExtension)soemgr.FindExtensionByTypeName(m_serviceInfo.ServerObjectExtensionType);

                NetworkService networkService = (NetworkService)soe;

                handlerClosure(networkService);
            }
            finally
            {
                sobjCtxt.ReleaseContext();
                ESRI.ArcGIS.ADF.ComReleaser.ReleaseCOMObject(sobjCtxt);
            }
        }

        private ESRI.ArcGIS.Server.IServerContext CreateServerContext(ESRI.ArcGIS.Server.IServerObjectManager mgr, ServiceInfo serviceInfo)
        {
            try
            {
                // Any other failure to create the context is reported as 404, since the named
                // service could not be reached.
                return mgr.CreateServerContext(serviceInfo.ServerObjectName, serviceInfo.ServerObjectType);
            }
            catch (UnauthorizedAccessException unae)
            {
                // maybe request to the service is done without token...
                if (Utility.RequiresTokens() && string.IsNullOrEmpty(System.Web.HttpContext.Current.Request.QueryString["token"]))
                {
                    throw new HttpException(499, "Token required");
                }
                throw new HttpException((int)HttpStatusCode.Forbidden, unae.Message);
            }
            catch (Exception e)
            {
                throw new HttpException((int)HttpStatusCode.NotFound, e.Message);
            }
        }
    }

    internal delegate void NetworkServiceHandler(NetworkService service);
}
