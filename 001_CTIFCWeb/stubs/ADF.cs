// Stand-in for ArcGIS's Web ADF (ESRI.ArcGIS.ADF), which can't be had here: the identity, the COM
// releaser and the server connection, only the members CT.IFC.Web calls.
using System;
using System.Runtime.InteropServices;
using System.Xml;
using ESRI.ArcGIS.Server;

namespace ESRI.ArcGIS.ADF
{
    public class Identity
    {
        public Identity(String userName, String password, String domain)
        {
            UserName = userName;
            Password = password;
            Domain = domain;
        }

        public String UserName { get; private set; }
        public String Password { get; private set; }
        public String Domain { get; private set; }
    }

    public static class ComReleaser
    {
        public static void ReleaseCOMObject(Object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                Marshal.ReleaseComObject(o);
            }
        }
    }
}

namespace ESRI.ArcGIS.ADF.Connection.AGS
{
    /// <summary>A connection to the stand-in server, which runs in this process.</summary>
    public class AGSServerConnection : IDisposable
    {
        public AGSServerConnection(XmlElement catalog)
        {
            ServerObjectManager = new ServerObjectManager(catalog);
        }

        public IServerObjectManager ServerObjectManager { get; private set; }

        public void Dispose()
        {
            ServerObjectManager = null;
        }
    }
}
