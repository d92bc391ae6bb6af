/*
 * Chooses, for each operation, how webHttp turns a request into method arguments.
 * GetRequestDispatchFormatter sends WebInvoke operations whose body style is WrappedRequest to
 * WrappedRequestFormatter, which reads each argument from the body's wrapper element by name.
 * WebGet operations go to QueryRequestFormatter: webHttp's own formatter fills the arguments
 * first, then the ones named in the query string are rewritten. Every other operation keeps
 * webHttp's default. WrappedWebHttpElement is the type configuration uses to create the behaviour.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;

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
            // Only WrappedRequest is taken over; Wrapped and Bare bodies keep webHttp's formatter.
            if (invoke != null && invoke.BodyStyle == WebMessageBodyStyle.WrappedRequest)
                return new WrappedRequestFormatter(operationDescription);
            if (operationDescription.Behaviors.Find<WebGetAttribute>() != null)
                return new QueryRequestFormatter(operationDescription, base.GetRequestDispatchFormatter(operationDescription, endpoint), GetQueryStringConverter(operationDescription));
            return base.GetRequestDispatchFormatter(operationDescription, endpoint);
        }

        // Mono's UriTemplate unescapes the query before it splits it at '&' and '=', so a value holding an escaped
        // '=' or '&' (a where clause, a JSON text) comes cut short; this reads each query parameter again, split
        // first and then unescaped, as .NET's webHttp does.
        class QueryRequestFormatter : IDispatchMessageFormatter
        {
            readonly MessageDescription input;
            readonly IDispatchMessageFormatter inner;
            readonly QueryStringConverter converter;

            public QueryRequestFormatter(OperationDescription operation, IDispatchMessageFormatter inner, QueryStringConverter converter)
            {
                input = operation.Messages.First(m => m.Direction == MessageDirection.Input);
                this.inner = inner;
                this.converter = converter;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // The inner formatter runs first and fills every argument, path-template ones
                // included; the loop below then overwrites only those named in the query. Example:
                // ?where=a%3Db splits into the name where and the raw value a%3Db, which decodes
                // to a=b.
                inner.DeserializeRequest(message, parameters);
                foreach (string pair in message.Headers.To.Query.TrimStart('?').Split('&'))
                {
                    // The split is at the first '=', so a later unescaped '=' stays in the value;
                    // a pair with no '=' keeps the inner formatter's value.
                    int eq = pair.IndexOf('=');
                    if (eq < 0) continue;
                    string name = HttpUtility.UrlDecode(pair.Substring(0, eq));
                    // Names match case-insensitively; a query name that matches no parameter is
                    // ignored.
                    var part = input.Body.Parts.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (part != null)
                        parameters[part.Index] = converter.ConvertStringToValue(HttpUtility.UrlDecode(pair.Substring(eq + 1)), part.Type);
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return inner.SerializeReply(messageVersion, parameters, result);
            }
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
                // The body is read as JSON only when the message carries the body-format property
                // set to Json; otherwise it is read as XML.
                bool json = message.Properties.TryGetValue(WebBodyFormatMessageProperty.Name, out format)
                    && ((WebBodyFormatMessageProperty)format).Format == WebContentFormat.Json;
                var reader = message.GetReaderAtBodyContents();
                // Steps inside the wrapper element; each child element is one argument, matched by
                // its exact local name.
                reader.ReadStartElement();
                while (reader.IsStartElement())
                {
                    var part = input.Body.Parts.FirstOrDefault(p => p.Name == reader.LocalName);
                    // Unknown members are skipped; a parameter with no member keeps whatever the
                    // array already held.
                    if (part == null) { reader.Skip(); continue; }
                    XmlObjectSerializer serializer = json
                        ? (XmlObjectSerializer)new DataContractJsonSerializer(part.Type, part.Name)
                        : new DataContractSerializer(part.Type, part.Name, reader.NamespaceURI);
                    // ReadObject consumes the whole element, leaving the reader at the next
                    // sibling or at the wrapper's end tag, which ends the loop.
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
