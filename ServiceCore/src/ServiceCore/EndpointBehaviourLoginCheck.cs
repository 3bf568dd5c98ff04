using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using ServiceCore.Auth.Store;

namespace ServiceCore
{
    /// <summary>
    /// Keeps the login: a session id in the cookie ssid names the login of every call but Login and
    /// the GETs of the page (Index, StaticContent); a call without a known session fails with
    /// "Unauthorized", which ErrorHandlerToJson answers with 401. A value a call leaves in
    /// WcfContext.Current.Items["ssid"] goes out as the ssid cookie.
    /// </summary>
    public class EndpointBehaviourLoginCheck : IEndpointBehavior
    {
        static Dictionary<string, string> sessions = new Dictionary<string, string>();

        public static void NewSession(string login)
        {
            var ssid = Guid.NewGuid().ToString("N");
            lock (sessions) sessions[ssid] = login;
            WcfContext.Current.Items["ssid"] = ssid;
        }

        public static void DropSession()
        {
            var ssid = WcfContext.Current.Items["ssidIn"] as string;
            lock (sessions) sessions.Remove(ssid ?? "");
        }

        static string Cookie(string header)
        {
            var cookies = (header ?? "").Split(';').Select(c => c.Trim());
            return cookies.Where(c => c.StartsWith("ssid=")).Select(c => c.Substring(5)).LastOrDefault();
        }

        /// <summary>
        /// Runs around each operation but Index and StaticContent.
        /// </summary>
        class Invoker : IOperationInvoker
        {
            IOperationInvoker inner;
            bool isLogin;
            public Invoker(IOperationInvoker inner, bool isLogin) { this.inner = inner; this.isLogin = isLogin; }
            public bool IsSynchronous { get { return true; } }
            public object[] AllocateInputs() { return inner.AllocateInputs(); }
            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { throw new NotSupportedException(); }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                if (!isLogin)
                {
                    var ssid = Cookie(WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Cookie]);
                    string login = null;
                    // Mono's dispatcher makes a fault (ErrorHandlerToJson.ProvideFault) only of an
                    // operation's own exception, which reaches it inside a TargetInvocationException;
                    // .NET Framework hands the error handler what the invoker throws.
                    var unauthorized = new Exception(HttpStatusCode.Unauthorized.ToString());
                    lock (sessions)
                        if (ssid == null || !sessions.TryGetValue(ssid, out login))
                            throw Type.GetType("Mono.Runtime") != null ? new TargetInvocationException(unauthorized) : unauthorized;
                    WcfContext.Current.Items["ssidIn"] = ssid;
                    DB.GenContext(login);
                }
                var ret = inner.Invoke(instance, inputs, out outputs);
                // An operation with no result answers 204, which jQuery takes as success without a body.
                if (ret == null)
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NoContent;
                object newssid;
                if (WcfContext.Current.Items.TryGetValue("ssid", out newssid))
                    WebOperationContext.Current.OutgoingResponse.Headers[HttpResponseHeader.SetCookie] = "ssid=" + newssid + "; path=/";
                return ret;
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (var op in endpointDispatcher.DispatchRuntime.Operations)
                if (op.Name != "Index" && op.Name != "StaticContent")
                    op.Invoker = new Invoker(op.Invoker, op.Name == "Login");
        }
        public void Validate(ServiceEndpoint endpoint) { }
    }
}
