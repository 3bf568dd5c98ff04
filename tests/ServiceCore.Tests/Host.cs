using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ServiceCore;
using ServiceCore.EventCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceCore.Tests
{
    /// <summary>
    /// Runs the real core (CoreService.Run) in a temporary AssemblyPath holding config.xml, whose
    /// Address is 127.0.0.1 on a free port, and the plugins the tests need from bin/plugins; calls
    /// the API as js/api.js does (POST of JSON, the session in the ssid cookie).
    /// </summary>
    class Host : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sc-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly string Root;
        public readonly HttpClient Http = new HttpClient(new HttpClientHandler() { CookieContainer = new CookieContainer() }) { Timeout = TimeSpan.FromSeconds(20) };

        public Host()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RfidService.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            Root = root;
            Directory.CreateDirectory(Path.Combine(Dir, "plugins"));
            foreach (var p in new[] { "FlowBlockFileLog", "ReaderEventDebug", "FlowBlockMaskFilter" })
                File.Copy(Path.Combine(root, "bin", "plugins", p + ".dll"), Path.Combine(Dir, "plugins", p + ".dll"));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            File.WriteAllText(Path.Combine(Dir, "config.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<SettingsData>\n    <Address>" + Url + "</Address>\n</SettingsData>\n");
            Program.AssemblyPath = Dir;
            Start();
        }

        public void Start()
        {
            CoreService.settings = null;
            CoreService.Run();
        }

        /// <summary>Readers and flow built again with the test's own licence predicate.</summary>
        public void OwnLicence()
        {
            CoreService.readers.StopAll();
            CoreService.readers = new RfidNavigator.ReaderProcessor(CoreService.settings, CoreService.OnLog, x => true);
            CoreService.eventsflow = new EventsFlowProcessor(CoreService.settings, CoreService.OnLog, x => true);
        }

        public void Restart()
        {
            CoreService.Stop();
            Start();
        }

        public HttpResponseMessage Call(string method, string json = "{}", string basic = null)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Url + method) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            req.Headers.Accept.ParseAdd("application/json");
            if (basic != null)
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(basic)));
            return Http.SendAsync(req).Result;
        }

        /// <summary>Calls a method that must succeed and returns its JSON text.</summary>
        public string Post(string method, string json = "{}")
        {
            var resp = Call(method, json);
            var body = resp.Content.ReadAsStringAsync().Result;
            Assert.True(resp.IsSuccessStatusCode, method + ": " + (int)resp.StatusCode + " " + body);
            return body;
        }

        public string Login(string login = "admin", string pass = "root")
        {
            return Call("Login", "{\"Login\":\"" + login + "\",\"Pass\":\"" + pass + "\"}", login + ":" + pass).Content.ReadAsStringAsync().Result;
        }

        public string Get(string path)
        {
            return Http.GetStringAsync(Url + path).Result;
        }

        /// <summary>Polls until the condition holds, for at most ten seconds.</summary>
        public static bool Eventually(Func<bool> cond)
        {
            for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50))
                if (cond())
                    return true;
            return cond();
        }

        /// <summary>
        /// Reads a file that the FileLog block may be writing: a read that did not share writing
        /// would make the block's write fail, and that line would be lost.
        /// </summary>
        public static string Read(string path)
        {
            if (!File.Exists(path))
                return "";
            using (var r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return r.ReadToEnd();
        }

        public void Dispose()
        {
            CoreService.Stop();
            Http.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
