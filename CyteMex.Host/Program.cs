/*
 * Hosts ASP.NET Web API inside a Windows Forms process without IIS. Main configures logging and
 * calls Start. Start builds the Web API pipeline, opens an HttpListener and accepts requests on a
 * background thread. Handle copies each request into an HttpRequestMessage, runs it through the
 * in-memory HttpServer and writes the answer back. Main then blocks in Application.Run with no
 * form; the listener threads are background threads, so that loop is what keeps the process alive.
 */
using log4net;
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Windows.Forms;

namespace CyteMex.Host
{
    public static class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Program).Name);

        /// <summary>
        /// Configures log4net from App.config and serves the API on its ServerUrl, then runs the
        /// Windows Forms loop so that dialogs and Application.Restart work.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            // HttpListener requires the prefix to end with a slash, as the default does.
            Start(ConfigurationManager.AppSettings["ServerUrl"] ?? "http://localhost:8088/");
            Application.Run();
        }

        /// <summary>
        /// Routes api/{controller}/{action} through Web API's HttpServer, fed by an HttpListener
        /// on url, and lets the pages of the CorsOrigins setting read its answers. Each request
        /// runs on a thread of its own, so an open dialog holds up no other.
        /// </summary>
        public static HttpListener Start(string url)
        {
            var config = new HttpConfiguration();
            config.EnableCors(new EnableCorsAttribute(ConfigurationManager.AppSettings["CorsOrigins"] ?? "", "*", "*"));
            // Actions are chosen by name, as in api/HoaDon/SignPdf; the route has no id segment.
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
            // HttpMessageInvoker passes requests straight to HttpServer in memory, with no second
            // network hop.
            var invoker = new HttpMessageInvoker(new HttpServer(config));
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var loop = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext blocks until a request arrives; once the listener is stopped
                        // or closed it throws HttpListenerException, which ends this loop.
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    var worker = new Thread(() => Handle(invoker, context)) { IsBackground = true };
                    // An STA thread lets the request's work open Windows Forms dialogs, which need
                    // one.
                    worker.SetApartmentState(ApartmentState.STA);
                    worker.Start();
                }
            }) { IsBackground = true };
            loop.Start();
            return listener;
        }

        private static void Handle(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                {
                    // The body stream is passed on unread, and Content-Type has to sit on the
                    // content headers.
                    request.Content = new StreamContent(context.Request.InputStream);
                    if (context.Request.ContentType != null)
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
                }
                // Content headers such as Content-Type are refused by request.Headers
                // (TryAddWithoutValidation returns false), which is why Content-Type was copied
                // onto the content above.
                foreach (string name in context.Request.Headers)
                    request.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name));

                // Blocking on Result ties up only this request's own thread.
                using (HttpResponseMessage response = invoker.SendAsync(request, CancellationToken.None).Result)
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    foreach (var header in response.Headers)
                        context.Response.AddHeader(header.Key, string.Join(",", header.Value));
                    if (response.Content != null)
                    {
                        byte[] body = response.Content.ReadAsByteArrayAsync().Result;
                        if (response.Content.Headers.ContentType != null)
                            context.Response.ContentType = response.Content.Headers.ContentType.ToString();
                        // HttpListenerResponse needs ContentLength64 set before the first write to
                        // OutputStream.
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Request " + context.Request.Url + ": " + ex);
                context.Response.StatusCode = 500;
            }
            finally
            {
                // Runs on success and failure alike, sending what was set and freeing the
                // connection.
                context.Response.Close();
            }
        }
    }
}
