/*
 * Integration tests that start the web application as a separate process through the start script
 * and send it real HTTP requests. WebHost finds a free loopback port, starts the script, reads the
 * base URL from its first line of output and polls until the site answers; xUnit shares one host
 * per test class through IClassFixture. The tests check what the echo extension reports in its
 * X-Echo-* headers, that request bodies make the round trip intact, and which requests reach the
 * wrapped handler factory instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CT.IFC.Web.Tests
{
    /// <summary>Runs the README's start command on a free loopback port, and stops it afterwards.</summary>
    public class WebHost : IDisposable
    {
        private Process host;
        public HttpClient Client = new HttpClient();

        public WebHost() : this(null)
        {
        }

        protected WebHost(string appPath)
        {
            // Binding to port 0 lets the system pick a free port, which is released again so that
            // the script can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The start script is found four directories above the directory of the test binaries.
            string start = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../start");
            ProcessStartInfo info = new ProcessStartInfo(start, port.ToString());
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // The test build has already built the application.
            info.EnvironmentVariables["NO_BUILD"] = "1";
            // APP_PATH is set only when a subclass passes a path; null leaves the script's own
            // default.
            if (appPath != null) info.EnvironmentVariables["APP_PATH"] = appPath;
            host = Process.Start(info);
            // The script's first line of output is taken as the base URL, and the trailing slash
            // makes the tests' relative paths resolve beneath it rather than replace its last
            // segment.
            Client.BaseAddress = new Uri(host.StandardOutput.ReadLine() + "/");
            // Up to 120 tries, half a second apart, about 60 seconds in all; a 502 Bad Gateway, or
            // a failed connection that .Result surfaces as AggregateException, means the
            // application is not up yet.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (Client.GetAsync("").Result.StatusCode != HttpStatusCode.BadGateway) return;
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("the web application did not start");
        }

        public void Dispose()
        {
            // kill -TERM asks the script to stop, and then the test waits for the host process
            // itself to exit.
            Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            host.WaitForExit();
        }
    }

    /// <summary>The same, with the application at the site root.</summary>
    public class RootWebHost : WebHost
    {
        /// <summary>
        /// "/" as APP_PATH mounts the application at the site root.
        /// </summary>
        public RootWebHost() : base("/")
        {
        }
    }

    public class RootWebTests : IClassFixture<RootWebHost>
    {
        private HttpClient client;

        public RootWebTests(RootWebHost host)
        {
            client = host.Client;
        }

        [Fact]
        public void ExtensionsAreFoundAtTheSiteRoot()
        {
            // The segments after EchoService, without the .agsx ending, reach the extension as
            // path info, here /some/path.
            HttpResponseMessage response = client.GetAsync("demo/Roads/MapServer/EchoService/some/path.agsx").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("/some/path", WebTests.Header(response, "X-Echo-PathInfo"));
        }
    }

    public class WebTests : IClassFixture<WebHost>
    {
        private HttpClient client;

        public WebTests(WebHost host)
        {
            client = host.Client;
        }

        internal static string Header(HttpResponseMessage response, string name)
        {
            // Single throws when the header is missing or repeated, so the test fails in either
            // case.
            return response.Headers.GetValues(name).Single();
        }

        [Fact]
        public void GetIsForwardedWithPathInfoAndQuery()
        {
            // The echo joins the query pairs it was handed back into a=1 and reports the method as
            // GET.
            HttpResponseMessage response = client.GetAsync("demo/Roads/MapServer/EchoService/some/path.agsx?a=1").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("GET", Header(response, "X-Echo-Method"));
            Assert.Equal("/some/path", Header(response, "X-Echo-PathInfo"));
            Assert.Equal("a=1", Header(response, "X-Echo-Query"));
        }

        [Fact]
        public void PostBodyComesBackByteForByte()
        {
            // 300 KiB of seeded random bytes, far more than the echo's 4096-byte chunks, so the
            // response comes back in many chunks.
            byte[] body = new byte[300 * 1024];
            new Random(7).NextBytes(body);
            ByteArrayContent content = new ByteArrayContent(body);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-test");
            HttpResponseMessage response = client.PostAsync("Rivers/MapServer/EchoService.agsx", content).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("POST", Header(response, "X-Echo-Method"));
            // The echo copies the request's Content-Type into its response headers.
            Assert.Equal("application/x-test", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(body, response.Content.ReadAsByteArrayAsync().Result);
        }

        [Fact]
        public void ExtensionsAreFoundByNameAndAnUnknownServiceIsNotFound()
        {
            // Bodies that the handler gives up on must not bring the host down.
            byte[] body = new byte[300 * 1024];
            new Random(7).NextBytes(body);
            // Five rejected uploads in a row, each carrying a 300 KiB body, must each answer 404
            // and leave the host able to serve.
            for (int i = 0; i < 5; i++)
            {
                ByteArrayContent content = new ByteArrayContent(body);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                Assert.Equal(HttpStatusCode.NotFound, client.PostAsync("Nowhere/MapServer/EchoService.agsx", content).Result.StatusCode);
            }
            // A second extension on the Rivers service, found by its type name, is still reached
            // after those failures.
            HttpResponseMessage response = client.GetAsync("Rivers/MapServer/InspireViewService.agsx?x=2").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("x=2", Header(response, "X-Echo-Query"));
        }

        [Fact]
        public void OtherUrlsGoToTheWrappedFactory()
        {
            HttpResponseMessage response = client.GetAsync("Rivers/MapServer?f=json").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("/arcgis/services/Rivers/MapServer", response.Content.ReadAsStringAsync().Result);
            // No X-Echo header shows that no server object extension was called.
            Assert.False(response.Headers.Contains("X-Echo-Method"));
        }
    }
}
