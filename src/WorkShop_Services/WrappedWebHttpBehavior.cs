using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace WorkShop_Services
{
    // The webHttp behaviour of the service's endpoint (Web.config). Mono's WCF reads a wrapped request body
    // (IAccess: WebInvoke, BodyStyle WrappedRequest) as if it held one parameter; this behaviour reads every
    // parameter of such a body, by name, from its JSON or XML wrapper. All else is webHttp's own.
    public class WrappedWebHttpBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            var invoke = operationDescription.Behaviors.Find<WebInvokeAttribute>();
            if (invoke != null && invoke.BodyStyle == WebMessageBodyStyle.WrappedRequest)
                return new WrappedRequestFormatter(operationDescription);
            return base.GetRequestDispatchFormatter(operationDescription, endpoint);
        }

        class WrappedRequestFormatter : IDispatchMessageFormatter
        {
            readonly MessageDescription input;

            public WrappedRequestFormatter(OperationDescription operation)
            {
                input = operation.Messages.First(m => m.Direction == MessageDirection.Input);
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                object format;
                bool json = message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out format)
                    && ((WebBodyFormatMessageProperty)format).Format == WebContentFormat.Json;
                var reader = message.GetReaderAtBodyContents();
                reader.ReadStartElement();
                while (reader.IsStartElement())
                {
                    var part = input.Body.Parts.FirstOrDefault(p => p.Name == reader.LocalName);
                    if (part == null) { reader.Skip(); continue; }
                    XmlObjectSerializer serializer = json
                        ? (XmlObjectSerializer)new DataContractJsonSerializer(part.Type, part.Name)
                        : new DataContractSerializer(part.Type, part.Name, reader.NamespaceURI);
                    parameters[part.Index] = serializer.ReadObject(reader, false);
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                throw new NotSupportedException();
            }
        }
    }

    public class WrappedWebHttpElement : BehaviorExtensionElement
    {
        public override Type BehaviorType { get { return typeof(WrappedWebHttpBehavior); } }

        protected override object CreateBehavior() { return new WrappedWebHttpBehavior(); }
    }
}
