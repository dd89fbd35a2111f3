/*
 * Tests three HTTP clients against a throwaway local server that answers every request with one
 * fixed body and records the path and query of each request. Each test starts the server through
 * Listen and disposes it with using. Each test judges its client only by which URLs reached the
 * server and in what order, not by what the client returned.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Soltelin.Common.Integration;
using Soltelin.Common.Integration.Models;
using Soltelin.Common.Services;
using Soltelin.Common.Services.ContentLibrary;
using Soltelin.Common.Services.ImgProxyService;
using Soltelin.Common.Services.OptionModels;
using Xunit;

namespace Soltelin.Common.Tests
{
    public class HttpClientsTests
    {
        // Answers every request with the body (a bearer document by default) and records the raw request URLs.
        private static (string Endpoint, List<string> Urls, HttpListener Listener) Listen(string answer = "{\"success\":true,\"access_token\":\"t\",\"expires_in\":3600}")
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped at once so
            // that HttpListener can register a prefix on the same port number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var urls = new List<string>();
            // The loop runs in the background and is never awaited, handling one request at a
            // time; once the test disposes the listener, the pending GetContextAsync ends it.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // The list is shared with the test thread, so each addition is locked; RawUrl
                    // keeps the query string, which the first test checks.
                    lock (urls) urls.Add(context.Request.RawUrl!);
                    var body = Encoding.UTF8.GetBytes(answer);
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            return ($"http://127.0.0.1:{port}", urls, listener);
        }

        [Fact]
        public async Task SessionGetPutsParametersInTheQueryString()
        {
            var (endpoint, urls, listener) = Listen();
            using (listener)
            {
                var session = new Session(endpoint, "key", "secret");
                await session.GetJsonAsync<BearerModel>("api/items", new Dictionary<string, object> { ["page"] = 2, ["size"] = 10 });
                // The expected order shows the session fetching a token from auth/token before its
                // first API call, with the dictionary entries written as query parameters in the
                // order given.
                Assert.Equal(new[] { "/auth/token", "/api/items?page=2&size=10" }, urls);
            }
        }

        [Fact]
        public async Task ContentLibraryServiceAnswersASecondCall()
        {
            // The same body answers every request, including any token request, and its expiry
            // lies far in the future.
            var (endpoint, urls, listener) = Listen("{\"success\":true,\"value\":{\"token\":\"t\",\"expires\":\"2999-01-01T00:00:00Z\"}}");
            using (listener)
            {
                var tenancy = Guid.NewGuid();
                var options = new ContentLibraryOptions { EndpointUrl = endpoint, TenancyID = tenancy, EmailAddress = "a@example.test", Key = "k" };
                var service = new ContentLibraryService(Options.Create(options), NullLogger<ContentLibraryService>.Instance);
                await service.AddTenancyUser(tenancy, "owner", "b@example.test", "B", "tag");
                await service.AddTenancyUser(tenancy, "owner", "c@example.test", "C", "tag");
                // Only calls to the user endpoint are counted, so token requests made in between
                // don't change the result; both calls must reach the server.
                Assert.Equal(2, urls.Count(u => u == "/api/tenancy/user"));
            }
        }

        [Fact]
        public async Task ImgProxySourceUrlIsUrlSafeBase64()
        {
            var (endpoint, urls, listener) = Listen();
            using (listener)
            {
                var options = new ImgProxyOptions { EndpointUrl = endpoint, Key = "00", Salt = "00" };
                var service = new ImgProxyService(NullLoggerFactory.Instance, Options.Create(options));
                // The source URL contains '?' and '=' characters, so it cannot be placed in the
                // path as it stands.
                await service.ResizeImage("http://img.example/x?a=???", ImgProxyResizingType.fit, ImgProxyGravity.ce, 10, 10, false, ImgProxyOutputFormat.png);
                // Single shows that exactly one request is made, with no token step. The expected
                // tail reads type, width, height, gravity, the false argument as 0, then the
                // source in URL-safe Base64 ('_' present, no '=' padding), then the png extension.
                // The segments before it are not checked.
                Assert.EndsWith("/fit/10/10/ce/0/aHR0cDovL2ltZy5leGFtcGxlL3g_YT0_Pz8.png", Assert.Single(urls));
            }
        }
    }
}
