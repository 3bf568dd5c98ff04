/*
 * Serves the browser page and a JSON web API over WCF's web programming model. initStatic fills
 * the shared files table, from a folder or an embedded zip, and Index and StaticContent answer
 * GETs from it by lower-cased path. These two run without a session, while Login starts one
 * through EndpointBehaviourLoginCheck and Logout ends it. The other POST operations pass their
 * arguments to the reader pool, the event flow, the plugin tables, the main log, the licence and
 * the permission store held by CoreService. Dict turns parallel key and value lists into a config
 * dictionary for them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using Ionic.Zip;
using ServiceCore.Auth;
using ServiceCore.Auth.Store;
using ServiceCore.Data;

namespace ServiceCore
{
    /// <summary>
    /// The web API and the page. Every POST operation takes at most one parameter: a wrap_ class is
    /// the whole JSON body, any other parameter comes wrapped by its name.
    /// </summary>
    [ServiceContract]
    public class ServiceWorkerHost
    {
        /// <summary>
        /// Page files keyed by lower-case relative path with forward slashes; empty until
        /// initStatic runs, so StaticContent answers 404 for everything before then.
        /// </summary>
        public static Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Chooses the source for initStatic: true reads the folder StaticInFsPath, false the zip
        /// embedded in this assembly.
        /// </summary>
        public static bool StaticInFs;
        public static string StaticInFsPath;

        /// <summary>
        /// Loads the page's files, keyed by lower-case path, from the folder StaticInFsPath or from
        /// the embedded zip, and adds the generated js/api.js.
        /// </summary>
        public static void initStatic()
        {
            // A new table replaces the old one, so files from an earlier load do not survive a
            // reload.
            files = new Dictionary<string, byte[]>();
            if (StaticInFs)
            {
                // The full path makes the prefix cut exact: with root C:\web, the file
                // C:\web\js\App.js drops root.Length + 1 characters and becomes the key js/app.js.
                var root = Path.GetFullPath(StaticInFsPath);
                foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                    files[f.Substring(root.Length + 1).Replace('\\', '/').ToLower()] = File.ReadAllBytes(f);
            }
            else
            {
                // The embedded resource ServiceCore.Res.static.zip is read; directory entries are
                // skipped so only files become keys.
                using (var zip = ZipFile.Read(Assembly.GetExecutingAssembly().GetManifestResourceStream("ServiceCore.Res.static.zip")))
                    foreach (var e in zip.Where(e => !e.IsDirectory))
                    {
                        // Each entry is extracted into memory, so the zip can be closed when the
                        // loop ends.
                        var ms = new MemoryStream();
                        e.Extract(ms);
                        files[e.FileName.ToLower()] = ms.ToArray();
                    }
            }
            // Set last, so the generated js/api.js replaces any file of that name from the folder
            // or the zip.
            files["js/api.js"] = Encoding.UTF8.GetBytes(JsApiGenerator.ApiGenerator.Generate(Assembly.GetExecutingAssembly()));
        }

        /// <summary>
        /// Content types by extension; StaticContent falls back to application/octet-stream for any
        /// extension not listed here.
        /// </summary>
        static readonly Dictionary<string, string> types = new Dictionary<string, string>() {
            { ".html", "text/html; charset=utf-8" }, { ".js", "application/javascript; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" }, { ".png", "image/png" }, { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" }, { ".json", "application/json" } };

        /// <summary>
        /// The site root serves index.html through the same lookup as every other file.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "/")]
        public Stream Index()
        {
            return StaticContent("index.html");
        }

        /// <summary>
        /// The catch-all template matches any GET path; the login check leaves this operation and
        /// Index unwrapped, so files are served without a session.
        /// </summary>
        [OperationContract, WebGet(UriTemplate = "{*path}")]
        public Stream StaticContent(string path)
        {
            byte[] data;
            // The lookup lower-cases the request, so JS/App.JS finds js/app.js; a null path or an
            // unknown file throws NotFound.
            if (path == null || !files.TryGetValue(path.ToLower(), out data))
                throw new Core.WebFaultException(HttpStatusCode.NotFound);
            string type;
            // The type comes from the path's extension, lower-cased: site.CSS gives .css and
            // text/css; a path with no extension gets application/octet-stream.
            WebOperationContext.Current.OutgoingResponse.ContentType =
                types.TryGetValue(Path.GetExtension(path).ToLower(), out type) ? type : "application/octet-stream";
            // Each request gets its own stream over the stored array.
            return new MemoryStream(data);
        }

        static Dictionary<string, string> Dict(List<string> keys, List<string> values)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; keys != null && i < keys.Count; i++)
                d[keys[i]] = values[i];
            return d;
        }

        // ---- login ----

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public bool Login(wrap_Login login)
        {
            // A null context from DB.GenContext with the login and password rejects the login:
            // false is returned and no session is made.
            if (DB.GenContext(login.Login, login.Pass) == null)
                return false;
            // NewSession stores the new id in the WcfContext items; the invoker around Login turns
            // it into the ssid cookie after this method returns true.
            EndpointBehaviourLoginCheck.NewSession(login.Login);
            return true;
        }

        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public void Logout()
        {
            // DropSession uses the id the invoker recorded from the incoming cookie, so it only
            // works inside that wrapped call; the database context is dropped after the session.
            EndpointBehaviourLoginCheck.DropSession();
            DB.CurrentDrop();
        }

        // ---- readers ----

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<RespReaderState> GetReadersState()
        {
            // The reader table is locked while it is read, and ToList builds the answer inside the
            // lock, so the list returned is a snapshot.
            var rp = CoreService.readers;
            lock (rp.allreaders)
                return rp.allreaders.Select(r => new RespReaderState() { BlockId = r.Key, Name = r.Value.Caption(), Alive = r.Value.IsAlive() }).ToList();
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public void AddReader(wrap_AddReader p)
        {
            // The reader's config arrives as parallel keys and values lists and is joined by Dict.
            CoreService.readers.AddReader(p.BlockId, Dict(p.keys, p.values));
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public void UpdateReaderConfig(wrap_UpdateReaderConfig p)
        {
            CoreService.readers.UpdateReaderConfig(p.BlockId, Dict(p.keys, p.values));
        }

        /// <summary>
        /// WrappedRequest takes the argument by name from the JSON body, as {BlockId: 3}; the Bare
        /// operations read the whole body into their wrap_ class.
        /// </summary>
        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public Dictionary<string, string> GetReaderConfig(int BlockId)
        {
            return CoreService.readers.GetReaderConfig(BlockId);
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public Dictionary<string, string> ReaderExecProc(wrap_ReaderExecProc p)
        {
            // The procedure name and Dict's parameters go to the reader pool, whose dictionary
            // result is returned as the JSON answer.
            return CoreService.readers.ReaderExecProc(p.BlockId, p.procname, Dict(p.keys, p.values));
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public void RemoveReader(int BlockId)
        {
            CoreService.readers.RemoveReader(BlockId);
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public void DisableReader(int BlockId)
        {
            CoreService.readers.DisableReader(BlockId);
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public void EnableReader(int BlockId)
        {
            CoreService.readers.EnableReader(BlockId);
        }

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public List<string> GetReaderLog(int BlockId)
        {
            return CoreService.readers.GetReaderLog(BlockId);
        }

        // ---- flow ----

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<int> GetFlowBlockIDs()
        {
            return CoreService.eventsflow.GetFlowBlockIDs();
        }

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<FlowLink> GetFlowBlocksLinks()
        {
            return CoreService.eventsflow.GetFlowBlocksLinks();
        }

        /// <summary>
        /// Wrapped, so the body names the list: {links: [...]}.
        /// </summary>
        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public void SaveFlowLinks(List<FlowLink> links)
        {
            CoreService.eventsflow.SaveFlowLinks(links);
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public void AddFlowBlock(wrap_AddFlowBlock p)
        {
            // Flow blocks take their config the same way as readers, through Dict.
            CoreService.eventsflow.AddFlowBlock(p.BlockId, Dict(p.keys, p.values));
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public void UpdateFlowBlockConfig(wrap_UpdateFlowBlockConfig p)
        {
            CoreService.eventsflow.UpdateBlockConfig(p.BlockId, Dict(p.keys, p.values));
        }

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public Dictionary<string, string> GetBlockConfig(int BlockId)
        {
            return CoreService.eventsflow.GetBlockConfig(BlockId);
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public Dictionary<string, string> BlockExecProc(wrap_BlockExecProc p)
        {
            return CoreService.eventsflow.BlockExecProc(p.BlockId, p.procname, Dict(p.keys, p.values));
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public void RemoveBlock(int BlockId)
        {
            CoreService.eventsflow.RemoveBlock(BlockId);
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public void DisableBlock(int BlockId)
        {
            CoreService.eventsflow.DisableBlock(BlockId);
        }

        [Permission(Check.Admin)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        public void EnableBlock(int BlockId)
        {
            CoreService.eventsflow.EnableBlock(BlockId);
        }

        // ---- plugins, log, licence, permissions ----

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<string> GetReaderPlugins()
        {
            // The keys are copied under the plugin table's lock, so the list is taken in one step.
            lock (CoreService.plugins.readersFabrics)
                return CoreService.plugins.readersFabrics.Keys.ToList();
        }

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<string> GetFlowBlockPlugins()
        {
            lock (CoreService.plugins.flowblocksFabrics)
                return CoreService.plugins.flowblocksFabrics.Keys.ToList();
        }

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<string> GetMainLog()
        {
            // The same log the control window shows; All returns its lines as a list.
            return CoreService.mainlog.All();
        }

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<string> GetLicensed()
        {
            return CoreService.lic.GetLicensed().ToList();
        }

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<LoginPermission> GetPermissions()
        {
            // One entry per role, then one per sub-role key and item: a key whose list holds two
            // items gives two entries. The database object is locked while the list is built.
            var db = DB.Current;
            lock (db)
                return db.Roles.Select(r => new LoginPermission(r))
                    .Concat(db.SubRoles.SelectMany(s => s.Value.Select(sub => new LoginPermission(s.Key, sub)))).ToList();
        }

        [Permission(Check.User)]
        [OperationContract, WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        public List<PermissionInfo> GetAllPermissions()
        {
            // One entry per value of the Check enum; HasSubId is true for the values listed in
            // DB.CheckSub.
            return System.Enum.GetValues(typeof(Check)).Cast<Check>()
                .Select(c => new PermissionInfo() { Name = c.ToString(), HasSubId = DB.CheckSub.Contains(c) }).ToList();
        }
    }
}
