/*
 * Makes a WCF web endpoint report every failure as JSON. The fault body is a MyFaultException with
 * a Message property, and the HTTP status code is set on the reply. WebHttpBehaviorJsonErrors
 * installs the handler, replacing the default error handlers when the endpoint's behaviour is
 * applied. ProvideFault builds the reply message, and HandleError only logs the exception.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace ServiceCore.Core {
    class ErrorHandlerToJson : IErrorHandler {
        /// <summary>
        /// Returning true tells WCF the error is handled, so the session and instance are not
        /// aborted. The reply itself comes from ProvideFault.
        /// </summary>
        public bool HandleError(Exception error) {
            Console.WriteLine("HandleError " + error.Message);
            return true;
        }
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault) {
            Console.WriteLine("HoldFault " + error.Message);
                     
            if (error is WebFaultException) {
                WebFaultException faultException = error as WebFaultException;
                // The action is empty, and the body is serialized with DataContractJsonSerializer,
                // so the client receives an object with a single Message field.
                fault = Message.CreateMessage(version, "", new MyFaultException(faultException.Message), new DataContractJsonSerializer(typeof(MyFaultException)) );
                WebBodyFormatMessageProperty bodyFormat = new WebBodyFormatMessageProperty(WebContentFormat.Json);

                HttpResponseMessageProperty rmp;
                object val;
                // A message that has just been created normally has no HTTP response property yet,
                // so the else branch usually creates one.
                if (fault.Properties.TryGetValue(HttpResponseMessageProperty.Name, out val))
                    rmp = val as HttpResponseMessageProperty;
                else
                    rmp = new HttpResponseMessageProperty();

                // A WebFaultException carries its own status code, so a thrown 404 or 400 reaches
                // the client unchanged, with the exception text as the status description.
                rmp.StatusCode = faultException.StatusCode;
                rmp.StatusDescription = faultException.Message;
                rmp.Headers[HttpResponseHeader.ContentType] = "application/json";

                fault.Properties.Add(HttpResponseMessageProperty.Name, rmp);

                // Marks the body as JSON so the web encoder writes it as JSON rather than XML.
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, bodyFormat);
             } else {
                // Any other exception is replaced by a generic "Server Error" body, so its own
                // message is not sent to the client.
                fault = Message.CreateMessage(version, "", new MyFaultException("Server Error"), new DataContractJsonSerializer(typeof(MyFaultException)));
                WebBodyFormatMessageProperty bodyFormat = new WebBodyFormatMessageProperty(WebContentFormat.Json);

                HttpResponseMessageProperty rmp;
                object val;
                if (fault.Properties.TryGetValue(HttpResponseMessageProperty.Name, out val))
                    rmp = val as HttpResponseMessageProperty;
                else
                    rmp = new HttpResponseMessageProperty();

                // An exact, case-sensitive message match of "Unauthorized" becomes HTTP 401. Every
                // other message becomes 500.
                if(error.Message == "Unauthorized") {
                    rmp.StatusCode = HttpStatusCode.Unauthorized;
                    rmp.StatusDescription = "Unauthorized";
                } else {
                    rmp.StatusCode = HttpStatusCode.InternalServerError;
                    rmp.StatusDescription = "Server Error";
                }
                rmp.Headers[HttpResponseHeader.ContentType] = "application/json";
                fault.Properties.Add(HttpResponseMessageProperty.Name, rmp);

                fault.Properties.Add(WebBodyFormatMessageProperty.Name, bodyFormat);
            }
        }
    }

    class WebHttpBehaviorJsonErrors : WebHttpBehavior {
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
            // Clearing first leaves ErrorHandlerToJson as the only handler on this dispatcher, so
            // the default WebHttpBehavior fault formatting is not applied.
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Clear();
            endpointDispatcher.ChannelDispatcher.ErrorHandlers
              .Add(new ErrorHandlerToJson());
        }
    }
 }
