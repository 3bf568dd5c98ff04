// Stand-in for System.ServiceModel.Web.WebFaultException, which Mono's System.ServiceModel.Web
// lacks (ErrorHandlerToJson.ProvideFault would fail to load). Compiled into ServiceCore; only the
// members its callers use: built from an HTTP status, read back as StatusCode and Message.
using System;
using System.Net;

namespace ServiceCore.Core
{
    public class WebFaultException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }

        public WebFaultException(HttpStatusCode statusCode) : base(statusCode.ToString())
        {
            StatusCode = statusCode;
        }
    }
}
