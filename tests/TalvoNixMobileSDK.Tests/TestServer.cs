/*
 * Starts a ChannelConnectorServer on a loopback port picked at construction, with a fixed HMAC
 * key. It also builds config JSON and REST clients that point at this server. Optional arguments
 * change the user block, the key, the debug flag and the base URL. Printed redirects Console.Out
 * to capture an action's output. The assembly attribute turns off parallel test runs, because
 * tests share the console and static settings.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ChannelConnector;
using Newtonsoft.Json;
using TalvoNix.Mobile.SDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvoNix.Mobile.SDK.Tests
{
    /// <summary>
    /// The server stand-in on a free loopback port, and the config JSON a host app would hand in.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public const string Key = "test-key";
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        public readonly ChannelConnectorServer Server;

        public TestServer()
        {
            Server = new ChannelConnectorServer(Url, Key);
            Server.Start();
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released for the server to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// With withUser false the user object is left out entirely; url, when given, replaces this
        /// server's address.
        /// </summary>
        public string ConfigJson(bool withUser = true, string key = Key, bool debug = false, string url = null) =>
            "{\"baseUrl\":\"" + (url ?? Url) + "\",\"channelEndpoint\":\"channels/test/webhook\",\"hmacKey\":\"" + key + "\"," +
            (withUser ? "\"user\":{\"id\":\"user-7\",\"userAuthToken\":\"secret-token\"}," : "") +
            "\"userFacingErrorMessage\":\"Sorry\",\"enableDebugLogging\":" + (debug ? "true" : "false") + ",\"headers\":{\"X-Host-App\":\"tests\"}}";

        /// <summary>
        /// Parses the same JSON with the library's own settings, so the client gets the config a
        /// host app would pass, with device id device-1.
        /// </summary>
        public TalvoNixRestService Rest(bool withUser = true, string key = Key, bool debug = false, string url = null) =>
            new TalvoNixRestService(JsonConvert.DeserializeObject<TalvoNixConfigManagerService>(ConfigJson(withUser, key, debug, url), TalvoNixJsonHelper.JsonSettings), "device-1");

        /// <summary>
        /// What the action writes to the console.
        /// </summary>
        public static async Task<string> Printed(Func<Task> action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                await action();
            }
            finally
            {
                // Restored in finally so an action that throws does not leave the console
                // redirected.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public void Dispose() => Server.Dispose();
    }
}
