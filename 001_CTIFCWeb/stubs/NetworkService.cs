// Stand-in for the IFC extension API (de.brasavan.IFC.API), which can't be had here: the calls
// CT.IFC.Web makes on a server object extension, and the stand-in server's extension, an echo.
using System;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.Server;

namespace de.brasavan.IFC.API
{
    /// <summary>
    /// One request: processRequest, the body in chunks ending with an empty one, then the
    /// response headers as name/value pairs (HTTP_STATUS carries the status code), then the
    /// content in chunks until an empty or null one.
    /// </summary>
    public interface NetworkService
    {
        void processRequest(String baseUrl, String pathInfo, String method, String[] headers, String[] query);
        void addRequestContentChunk(byte[] chunk);
        String[] getResponseHeaders();
        byte[] getResponseContentChunk();
    }
}

namespace ESRI.ArcGIS.Server
{
    /// <summary>
    /// Answers 200 with the request's content type and its body, and tells in X-Echo-* headers the
    /// method, path info and query it was handed.
    /// </summary>
    internal class EchoExtension : IServerObjectExtension, de.brasavan.IFC.API.NetworkService
    {
        private const int ChunkSize = 4096;
        private List<String> m_headers = new List<String>();
        private MemoryStream m_content = new MemoryStream();

        public void processRequest(String baseUrl, String pathInfo, String method, String[] headers, String[] query)
        {
            m_headers.AddRange(new String[] { "HTTP_STATUS", "200" });
            for (int i = 0; i + 1 < headers.Length; i += 2)
            {
                if (headers[i].Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    m_headers.AddRange(new String[] { "Content-Type", headers[i + 1] });
                }
            }
            List<String> pairs = new List<String>();
            for (int i = 0; i + 1 < query.Length; i += 2)
            {
                pairs.Add(query[i] + "=" + query[i + 1]);
            }
            m_headers.AddRange(new String[] { "X-Echo-Method", method, "X-Echo-PathInfo", pathInfo, "X-Echo-Query", String.Join("&", pairs) });
        }

        public void addRequestContentChunk(byte[] chunk)
        {
            m_content.Write(chunk, 0, chunk.Length);
            if (chunk.Length == 0)
            {
                m_content.Position = 0;
            }
        }

        public String[] getResponseHeaders()
        {
            return m_headers.ToArray();
        }

        public byte[] getResponseContentChunk()
        {
            byte[] chunk = new byte[Math.Min(ChunkSize, m_content.Length - m_content.Position)];
            m_content.Read(chunk, 0, chunk.Length);
            return chunk;
        }
    }
}
