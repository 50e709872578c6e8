// Stand-in for the HttpServer library (C# WebServer) that ObleVel was written against, which no registry serves:
// only the members ObleVel calls, handing the HTTP work to System.Net.HttpListener of the framework.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using HttpServer.Headers;

namespace HttpServer
{
    public class HttpListener
    {
        private readonly System.Net.HttpListener m_Listener = new System.Net.HttpListener();

        public event EventHandler<RequestEventArgs> RequestReceived;

        public bool IsStarted { get { return m_Listener.IsListening; } }

        private HttpListener(IPAddress address, int port)
        {
            string host = address.Equals(IPAddress.Any) ? "*" : address.ToString();
            m_Listener.Prefixes.Add("http://" + host + ":" + port + "/");
        }

        public static HttpListener Create(IPAddress address, int port)
        {
            return new HttpListener(address, port);
        }

        /// <summary>
        /// The backlog argument is ignored in this stub. The library's HttpListener.Start(backlog)
        /// passes it to its listening socket as the pending-connection queue length.
        /// </summary>
        public void Start(int backlog)
        {
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            Response response = new Response();
            try
            {
                RequestReceived?.Invoke(this, new RequestEventArgs(new Request(context.Request), response));
                context.Response.KeepAlive = response.Connection.Type == ConnectionType.KeepAlive;
                context.Response.ContentType = response.ContentType.Value;
                byte[] body = response.Body.ToArray();
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    public class RequestEventArgs : EventArgs
    {
        public RequestEventArgs(IRequest request, Response response)
        {
            Request = request;
            Response = response;
        }

        public IRequest Request { get; private set; }
        public Response Response { get; private set; }
    }

    public interface IRequest
    {
        Uri Uri { get; }
        ParameterCollection Parameters { get; }   // the query string
        Stream Body { get; }
        ContentTypeHeader ContentType { get; }
        Encoding Encoding { get; }
    }

    internal class Request : IRequest
    {
        public Request(HttpListenerRequest request)
        {
            Uri = request.Url;
            Parameters = ParameterCollection.FromUrlEncoded(request.Url.Query.TrimStart('?'), Encoding.UTF8);
            Body = request.InputStream;
            ContentType = new ContentTypeHeader { Value = request.ContentType };
            Encoding = request.ContentEncoding;
        }

        public Uri Uri { get; private set; }
        public ParameterCollection Parameters { get; private set; }
        public Stream Body { get; private set; }
        public ContentTypeHeader ContentType { get; private set; }
        public Encoding Encoding { get; private set; }
    }

    public class Response
    {
        public ConnectionHeader Connection { get; } = new ConnectionHeader();
        public ContentTypeHeader ContentType { get; } = new ContentTypeHeader { Value = "text/html" };
        public MemoryStream Body { get; } = new MemoryStream();
    }

    public enum ConnectionType
    {
        Close,
        KeepAlive
    }

    public class Parameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ParameterCollection
    {
        private readonly NameValueCollection m_Values;

        private ParameterCollection(NameValueCollection values)
        {
            m_Values = values;
        }

        // null when the name is not there
        public Parameter Get(string name)
        {
            string value = m_Values[name];
            return value == null ? null : new Parameter { Name = name, Value = value };
        }

        public static ParameterCollection FromUrlEncoded(string text, Encoding encoding)
        {
            return new ParameterCollection(HttpUtility.ParseQueryString(text, encoding));
        }
    }
}

namespace HttpServer.Headers
{
    public class ContentTypeHeader
    {
        public string Value { get; set; }
    }

    public class ConnectionHeader
    {
        public ConnectionType Type { get; set; }
    }
}

namespace HttpServer.BodyDecoders
{
    public class DecodedData
    {
        public ParameterCollection Parameters { get; set; }
    }

    // application/x-www-form-urlencoded bodies
    public class UrlDecoder
    {
        public DecodedData Decode(Stream body, ContentTypeHeader contentType, Encoding encoding)
        {
            string text = new StreamReader(body, encoding ?? Encoding.UTF8).ReadToEnd();
            return new DecodedData { Parameters = ParameterCollection.FromUrlEncoded(text, encoding ?? Encoding.UTF8) };
        }
    }
}
