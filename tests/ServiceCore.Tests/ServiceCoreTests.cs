using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ServiceCore.Tests
{
    public class ServiceCoreTests
    {
        /// <summary>
        /// AddReader body: an EventDebug reader named dbg as block 1.
        /// </summary>
        const string Dbg = "{\"BlockId\":1,\"keys\":[\"PluginName\",\"Name\"],\"values\":[\"EventDebug\",\"dbg\"]}";

        static string Put(string epc)
        {
            // PutEpc on port 0, so the read leaves on output 0.
            return "{\"BlockId\":1,\"procname\":\"PutEpc\",\"keys\":[\"EPC\",\"Port\"],\"values\":[\"" + epc + "\",\"0\"]}";
        }

        [Fact]
        public void Page_api_js_and_plugin_parts_are_served()
        {
            using (var h = new Host())
            {
                var index = h.Http.GetAsync(h.Url).Result;
                Assert.Equal("text/html; charset=utf-8", index.Content.Headers.ContentType.ToString());
                Assert.Contains("js/api.js", index.Content.ReadAsStringAsync().Result);
                Assert.Contains("AddReader: function(BlockId, keys, values, before, after, onerror)", h.Get("js/api.js"));
                Assert.Contains("serviceName: document.location.protocol+'//'+document.location.host", h.Get("js/api.js"));
                Assert.DoesNotContain("StaticContent", h.Get("js/api.js"));
                var plugins = h.Get("js/_plugins.js");
                Assert.StartsWith("var plugins = {};", plugins);
                Assert.Contains("plugins['EventDebug']", plugins);
                Assert.Contains("plugins['MaskFilter']", plugins);
                Assert.Contains("jQuery", h.Get("js/jquery.min.js"));
                // Unknown files get 404.
                Assert.Equal(HttpStatusCode.NotFound, h.Http.GetAsync(h.Url + "js/none.js").Result.StatusCode);

                // StaticInFs serves the page from the source folder, which the build fills with the npm scripts.
                CoreService.Stop();
                var page = Path.Combine(h.Root, "ServiceCore", "Res", "static");
                var cfg = Path.Combine(h.Dir, "config.xml");
                // This turns StaticInFs on and points the relative path at the source folder.
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("<StaticInFs>False", "<StaticInFs>True").Replace(@"..\..\Res\static", page));
                h.Start();
                Assert.Equal(File.ReadAllText(Path.Combine(page, "index.html")), h.Get(""));
                Assert.Equal(File.ReadAllText(Path.Combine(page, "js", "jquery.min.js")), h.Get("js/jquery.min.js"));
            }
        }

        [Fact]
        public void Login_wrong_and_right_401_without_session_and_logout()
        {
            using (var h = new Host())
            {
                // Without a session the answer is 401 with a JSON body holding Message.
                var anon = h.Call("GetMainLog");
                Assert.Equal(HttpStatusCode.Unauthorized, anon.StatusCode);
                Assert.Equal("application/json", anon.Content.Headers.ContentType.MediaType);
                Assert.Contains("\"Message\"", anon.Content.ReadAsStringAsync().Result);

                // A wrong login returns "false" and opens no session.
                Assert.Equal("false", h.Login("admin", "wrong"));
                Assert.Equal(HttpStatusCode.Unauthorized, h.Call("GetMainLog").StatusCode);
                Assert.Equal("true", h.Login());
                Assert.Contains("Starting readers", h.Post("GetMainLog"));

                // Logout answers 204 and ends the session.
                Assert.Equal(HttpStatusCode.NoContent, h.Call("Logout").StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, h.Call("GetMainLog").StatusCode);
            }
        }

        [Fact]
        public void Plugins_licensed_objects_and_permissions_over_api()
        {
            using (var h = new Host())
            {
                h.Login();
                Assert.Equal("[\"EventDebug\"]", h.Post("GetReaderPlugins"));
                Assert.Contains("\"FileLog\"", h.Post("GetFlowBlockPlugins"));
                // Without OwnLicence nothing is licensed.
                Assert.Equal("[]", h.Post("GetLicensed"));
                var perms = h.Post("GetPermissions");
                Assert.Contains("\"Name\":\"Admin\"", perms);
                Assert.Contains("\"Name\":\"User\"", perms);
                Assert.Contains("{\"HasSubId\":false,\"Name\":\"Admin\"}", h.Post("GetAllPermissions"));
            }
        }

        [Fact]
        public void Reader_add_settings_command_log_disable_remove()
        {
            using (var h = new Host())
            {
                // OwnLicence comes before adding; without it the reader is NotLicensed.
                h.OwnLicence();
                h.Login();
                h.Post("AddReader", Dbg);
                Assert.Equal("[{\"Alive\":true,\"BlockId\":1,\"Name\":\"dbg\"}]", h.Post("GetReadersState"));

                h.Post("UpdateReaderConfig", "{\"BlockId\":1,\"keys\":[\"AntennaName1\"],\"values\":[\"Gate\"]}");
                Assert.Contains("{\"Key\":\"AntennaName1\",\"Value\":\"Gate\"}", h.Post("GetReaderConfig", "{\"BlockId\":1}"));

                Assert.Equal("[{\"Key\":\"Result\",\"Value\":\"OK\"}]", h.Post("ReaderExecProc", Put("E1")));
                Assert.True(Host.Eventually(() => h.Post("GetReaderLog", "{\"BlockId\":1}").Contains("OnTags")));

                h.Post("DisableReader", "{\"BlockId\":1}");
                // A disabled reader logs instead of reading.
                h.Post("ReaderExecProc", Put("E2"));
                Assert.Contains("Reader disabled", h.Post("GetReaderLog", "{\"BlockId\":1}"));

                h.Post("EnableReader", "{\"BlockId\":1}");
                // The reference is kept to call RestoreReader after the removal.
                var rdr = CoreService.readers.allreaders[1];
                h.Post("RemoveReader", "{\"BlockId\":1}");
                Assert.Equal("[]", h.Post("GetReadersState"));
                // A restore pass that took its snapshot before the removal does not reconnect it.
                typeof(RfidNavigator.ReaderProcessor).GetMethod("RestoreReader", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(CoreService.readers, new object[] { rdr });
                Assert.DoesNotContain(rdr.GetLogs(), x => x.Contains("Reconnect"));
                var gone = h.Call("GetReaderConfig", "{\"BlockId\":1}");
                // A removed block gives 500 with only a generic message.
                Assert.Equal(HttpStatusCode.InternalServerError, gone.StatusCode);
                Assert.Equal("{\"Message\":\"Server Error\"}", gone.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void Read_reaches_FileLog_through_MaskFilter_and_flow_survives_restart()
        {
            using (var h = new Host())
            {
                var file = Path.Combine(h.Dir, "reads.txt");
                h.OwnLicence();
                h.Login();
                h.Post("AddReader", Dbg);
                h.Post("AddFlowBlock", "{\"BlockId\":2,\"keys\":[\"PluginName\"],\"values\":[\"MaskFilter\"]}");
                h.Post("AddFlowBlock", "{\"BlockId\":3,\"keys\":[\"PluginName\",\"Filename\",\"Template\"],\"values\":[\"FileLog\",\"" + file + "\",\"tag %EPC%\"]}");
                // The reader's ID 1 is listed among the flow block IDs.
                Assert.Equal(new[] { "1", "2", "3" }, h.Post("GetFlowBlockIDs").Trim('[', ']').Split(',').OrderBy(x => x));

                // MaskFilter with no masks sends every read to its port 0 (no match).
                var links = "[{\"from\":{\"block\":1,\"out\":0},\"to\":{\"block\":2,\"in\":0}},{\"from\":{\"block\":2,\"out\":0},\"to\":{\"block\":3,\"in\":0}}]";
                h.Post("SaveFlowLinks", "{\"links\":" + links + "}");
                h.Post("ReaderExecProc", Put("E200AB"));
                // Eventually is used because the file is written asynchronously.
                Assert.True(Host.Eventually(() => Host.Read(file).Contains("tag E200AB")));

                h.Post("UpdateFlowBlockConfig", "{\"BlockId\":3,\"keys\":[\"Name\"],\"values\":[\"reads\"]}");
                Assert.Contains("{\"Key\":\"Name\",\"Value\":\"reads\"}", h.Post("GetBlockConfig", "{\"BlockId\":3}"));
                // An unknown procname gives 500.
                Assert.Equal(HttpStatusCode.InternalServerError, h.Call("BlockExecProc", "{\"BlockId\":2,\"procname\":\"x\",\"keys\":[],\"values\":[]}").StatusCode);

                // Restart reloads config.xml; OwnLicence is needed again after each restart.
                h.Restart();
                h.OwnLicence();
                Assert.Contains(file, File.ReadAllText(Path.Combine(h.Dir, "config.xml")));
                Assert.Contains("{\"Key\":\"Name\",\"Value\":\"reads\"}", h.Post("GetBlockConfig", "{\"BlockId\":3}"));
                // The links are counted by occurrences of "from".
                Assert.Equal(2, h.Post("GetFlowBlocksLinks").Split(new[] { "\"from\"" }, StringSplitOptions.None).Length - 1);
                h.Post("ReaderExecProc", Put("E300CD"));
                Assert.True(Host.Eventually(() => Host.Read(file).Contains("tag E300CD")));

                h.Post("DisableBlock", "{\"BlockId\":2}");
                Assert.Contains("{\"Key\":\"IsEnabled\",\"Value\":\"False\"}", h.Post("GetBlockConfig", "{\"BlockId\":2}"));
                h.Post("EnableBlock", "{\"BlockId\":2}");
                h.Post("RemoveBlock", "{\"BlockId\":3}");
                // Removing block 3 also drops its link.
                Assert.Equal(1, h.Post("GetFlowBlocksLinks").Split(new[] { "\"from\"" }, StringSplitOptions.None).Length - 1);
                h.Post("RemoveBlock", "{\"BlockId\":1}"); // a reader is not removed through the flow
                Assert.Equal(new[] { "1", "2" }, h.Post("GetFlowBlockIDs").Trim('[', ']').Split(',').OrderBy(x => x));
            }
        }

        [Fact]
        public void Disabled_block_stays_unwired_and_a_missing_plugin_is_skipped_at_load()
        {
            using (var h = new Host())
            {
                var file = Path.Combine(h.Dir, "reads.txt");
                h.OwnLicence();
                h.Login();
                h.Post("AddReader", Dbg);
                h.Post("AddFlowBlock", "{\"BlockId\":3,\"keys\":[\"PluginName\",\"Filename\",\"Template\"],\"values\":[\"FileLog\",\"" + file + "\",\"tag %EPC%\"]}");
                h.Post("DisableBlock", "{\"BlockId\":3}");
                h.Post("SaveFlowLinks", "{\"links\":[{\"from\":{\"block\":1,\"out\":0},\"to\":{\"block\":3,\"in\":0}}]}");
                // E1 is sent while the block is disabled.
                h.Post("ReaderExecProc", Put("E1"));
                h.Restart();
                h.OwnLicence();
                // The block is still disabled after the restart, so E2 is not logged.
                h.Post("ReaderExecProc", Put("E2"));
                h.Post("EnableBlock", "{\"BlockId\":3}");
                h.Post("ReaderExecProc", Put("E3"));
                Assert.True(Host.Eventually(() => Host.Read(file).Contains("tag E3")));
                // This lets any late writes land before asserting that E3 is the only read.
                Thread.Sleep(300);
                Assert.Equal(new[] { "tag E3" }, Host.Read(file).Split('\n').Where(x => x.Contains(",Read,")).Select(x => x.Trim().Split(',').Last()));

                // The row of a block whose plugin is not installed stays in config.xml; loading skips it.
                Assert.Equal(HttpStatusCode.InternalServerError, h.Call("AddFlowBlock", "{\"BlockId\":4,\"keys\":[\"PluginName\"],\"values\":[\"Missing\"]}").StatusCode);
                // The restart loads config.xml with the Missing row in it.
                h.Restart();
                h.OwnLicence();
                Assert.Contains("Not found Missing in flow blocks", h.Post("GetMainLog"));
                // Block 4 is skipped at load.
                Assert.Equal(new[] { "1", "3" }, h.Post("GetFlowBlockIDs").Trim('[', ']').Split(',').OrderBy(x => x));
            }
        }

        [Fact]
        public void Reader_and_flow_block_are_NotLicensed_when_the_service_licence_refuses()
        {
            using (var h = new Host())
            {
                h.Login();
                h.Post("AddReader", Dbg);
                // Without OwnLicence the reader is refused, logged and not listed.
                Assert.Contains("NotLicensed EventDebug", h.Post("GetMainLog"));
                Assert.Equal("[]", h.Post("GetReadersState"));
                h.Post("AddFlowBlock", "{\"BlockId\":3,\"keys\":[\"PluginName\"],\"values\":[\"FileLog\"]}");
                Assert.Contains("NotLicensed FileLog", h.Post("GetMainLog"));
                Assert.Equal("[]", h.Post("GetFlowBlockIDs"));
            }
        }

        [Fact]
        public void Control_window_starts_and_stops_the_core()
        {
            using (var h = new Host())
            {
                // The core is stopped so btnStart starts it again.
                CoreService.Stop();
                using (var form = new RfidServiceControl.frmMain())
                {
                    form.Show();
                    ((Button)form.Controls.Find("btnStart", true)[0]).PerformClick();
                    Assert.Contains("js/api.js", h.Get(""));
                    var log = (ListBox)form.Controls.Find("lstLog", true)[0];
                    // DoEvents pumps messages so the list box fills.
                    Assert.True(Host.Eventually(() => { Application.DoEvents(); return log.Items.Count > 0; }));
                    Assert.Contains(log.Items.Cast<string>(), x => x.Contains("Begin load plugins"));

                    ((Button)form.Controls.Find("btnStop", true)[0]).PerformClick();
                    // After the stop nothing listens, so the request fails.
                    Assert.ThrowsAny<Exception>(() => h.Get(""));
                    Assert.Contains(CoreService.mainlog.All(), x => x.EndsWith("Readers Stopped"));
                }
            }
        }
    }
}
