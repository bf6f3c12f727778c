/*
 * Starts the whole stack as a bash child running start.sh, passing ports and a run directory
 * through environment variables, and blocks until the site answers. Service owns the temporary
 * directory and the process and removes both in Dispose. Client wraps an HttpClient that keeps
 * cookies across calls, sends JSON or multipart requests synchronously, and asserts each status
 * before parsing the body as JSON.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace obviLor.Tests
{
    /// <summary>
    /// Starts the stack with start.sh, on an app root made of src/'s Web.config and bin/ and the test host's
    /// Global.asax, and stops it at the end.
    /// </summary>
    public sealed class Service : IDisposable
    {
        /// <summary>
        /// The nearest ancestor of the test output folder that holds start.sh, found once when the
        /// type is first used.
        /// </summary>
        public static readonly string Top = FindTop();
        public readonly string Root;
        public readonly string RunDir;
        public readonly int HttpsPort, HttpPort;
        private readonly Process stack;
        private readonly string dir;

        /// <summary>
        /// Builds its own app root and uses ports from 18443 upward.
        /// </summary>
        public Service() : this(null, 18443) { }

        public Service(string appRoot, int basePort)
        {
            // With the default 18443, HTTPS is 18443, HTTP 18444, FastCGI 18445 and SMTP 18446;
            // SQL is 14330 without an app root, otherwise basePort plus 4.
            HttpsPort = basePort;
            HttpPort = basePort + 1;
            dir = Directory.CreateTempSubdirectory("obvilor-").FullName;
            RunDir = Path.Combine(dir, "run");
            Root = appRoot;
            // Without an app root one is assembled in the temp directory: Global.asax from the
            // test output's AppHost folder, a copy of src/Web.config, and bin as a symbolic link
            // to src/bin.
            if (Root == null)
            {
                Root = Path.Combine(dir, "app");
                Directory.CreateDirectory(Root);
                File.Copy(Path.Combine(AppContext.BaseDirectory, "AppHost", "Global.asax"), Path.Combine(Root, "Global.asax"));
                File.Copy(Path.Combine(Top, "src", "Web.config"), Path.Combine(Root, "Web.config"));
                Directory.CreateSymbolicLink(Path.Combine(Root, "bin"), Path.Combine(Top, "src", "bin"));
            }
            var psi = new ProcessStartInfo("bash", $"{Top}/start.sh {Root}") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["RUN_DIR"] = RunDir;
            psi.Environment["HTTPS_PORT"] = HttpsPort.ToString();
            psi.Environment["HTTP_PORT"] = HttpPort.ToString();
            psi.Environment["FCGI_PORT"] = (basePort + 2).ToString();
            psi.Environment["SMTP_PORT"] = (basePort + 3).ToString();
            psi.Environment["SQL_PORT"] = appRoot == null ? "14330" : (basePort + 4).ToString();
            stack = Process.Start(psi);
            // Both redirected streams are drained asynchronously so the child can't stall on a
            // full pipe; no handler keeps the lines.
            stack.BeginOutputReadLine();
            stack.BeginErrorReadLine();
            var client = NewClient();
            for (var t = DateTime.Now; ; Thread.Sleep(1000))
            {
                try
                {
                    // Any status but 502 or 503 ends the wait, an error from this endpoint
                    // included; exceptions while the stack comes up are swallowed and the probe
                    // repeats each second.
                    var r = client.Http.GetAsync("api/sandbox/ThrowException").Result;
                    if ((int)r.StatusCode != 502 && (int)r.StatusCode != 503) break;
                }
                catch (Exception) { }
                // After 180 seconds the half-started stack is torn down before throwing, since a
                // constructor that throws gives the caller no object to dispose.
                if (DateTime.Now - t > TimeSpan.FromSeconds(180))
                {
                    Dispose();
                    throw new TimeoutException("the service did not start");
                }
            }
        }

        /// <summary>
        /// Each call builds a fresh Client with its own cookie jar; https picks HttpsPort,
        /// otherwise HttpPort.
        /// </summary>
        public Client NewClient(bool https = true) => new Client(new Uri($"{(https ? "https" : "http")}://127.0.0.1:{(https ? HttpsPort : HttpPort)}/"));

        /// <summary>The mails the SMTP sink has printed so far.</summary>
        public string Mails => File.ReadAllText(Path.Combine(RunDir, "smtp.log"));

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and the wait lets it exit before its
            // directory is deleted.
            stack.Kill(true);
            stack.WaitForExit();
            Directory.Delete(dir, true);
        }

        private static string FindTop()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "start.sh"))) d = d.Parent;
            return d.FullName;
        }
    }

    /// <summary>An HTTPS client with a cookie, as a browser would be.</summary>
    public sealed class Client
    {
        public readonly HttpClient Http;

        public Client(Uri baseUri)
        {
            // Every server certificate is accepted, and the cookie container carries a session
            // from Login to later calls.
            var handler = new HttpClientHandler
            {
                CookieContainer = new CookieContainer(),
                ServerCertificateCustomValidationCallback = (m, c, ch, e) => true,
            };
            Http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(120) };
        }

        public HttpResponseMessage Send(HttpMethod method, string uri, object body = null)
        {
            var req = new HttpRequestMessage(method, uri);
            // A null body sends no content; anything else goes as UTF-8 JSON serialized by
            // Newtonsoft.
            if (body != null) req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Http.SendAsync(req).Result;
        }

        /// <summary>Sends the request, asserts the status and returns the JSON body (null when empty).</summary>
        public JToken Call(HttpMethod method, string uri, object body = null, HttpStatusCode expect = HttpStatusCode.OK)
        {
            var r = Send(method, uri, body);
            var text = r.Content.ReadAsStringAsync().Result;
            // The failure message carries the method, URI, actual status and response text.
            Assert.True(expect == r.StatusCode, $"{method} {uri}: expected {expect}, got {(int)r.StatusCode} {text}");
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        public JToken Get(string uri, HttpStatusCode expect = HttpStatusCode.OK) => Call(HttpMethod.Get, uri, null, expect);
        public JToken Post(string uri, object body, HttpStatusCode expect = HttpStatusCode.OK) => Call(HttpMethod.Post, uri, body, expect);
        public JToken Put(string uri, object body, HttpStatusCode expect = HttpStatusCode.OK) => Call(HttpMethod.Put, uri, body, expect);
        public JToken Delete(string uri, HttpStatusCode expect = HttpStatusCode.OK) => Call(HttpMethod.Delete, uri, null, expect);

        public JToken Upload(string uri, string fileName, string content, HttpStatusCode expect = HttpStatusCode.OK)
        {
            // The content goes as UTF-8 bytes in a form field named file; the status check and
            // parsing match Call.
            var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", fileName } };
            var r = Http.PostAsync(uri, form).Result;
            var text = r.Content.ReadAsStringAsync().Result;
            Assert.True(expect == r.StatusCode, $"POST {uri}: expected {expect}, got {(int)r.StatusCode} {text}");
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        public void Login(string username, string password) => Post("api/account/login", new { Username = username, Password = password });
    }
}
