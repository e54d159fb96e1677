// Stand-in for System.Web.Http.Cors (Microsoft.AspNet.WebApi.Cors, which no registry here serves):
// only the attribute that the controllers carry, as an action filter that adds the CORS headers,
// and config.EnableCors(), which answers a preflight from the attribute of the action's controller.
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class EnableCorsAttribute : ActionFilterAttribute
    {
        private readonly string origins;
        private readonly string headers;
        private readonly string methods;

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            this.origins = origins;
            this.headers = headers;
            this.methods = methods;
        }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            var response = actionExecutedContext.Response;
            if (response == null)
                return;
            AddHeaders(response);
        }

        internal void AddHeaders(HttpResponseMessage response)
        {
            response.Headers.Add("Access-Control-Allow-Origin", origins);
            response.Headers.Add("Access-Control-Allow-Headers", headers);
            response.Headers.Add("Access-Control-Allow-Methods", methods);
        }
    }

    internal class CorsPreflightHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method != HttpMethod.Options || !request.Headers.Contains("Origin") || !request.Headers.Contains("Access-Control-Request-Method"))
                return base.SendAsync(request, cancellationToken);

            HttpConfiguration config = request.GetConfiguration();
            var route = config.Routes.GetRouteData(request);
            EnableCorsAttribute cors = null;
            if (route != null)
            {
                request.SetRouteData(route);
                try
                {
                    HttpControllerDescriptor controller = config.Services.GetHttpControllerSelector().SelectController(request);
                    cors = controller.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault();
                }
                catch (HttpResponseException)
                {
                }
            }
            if (cors == null)
                return base.SendAsync(request, cancellationToken);

            var response = request.CreateResponse(HttpStatusCode.OK);
            cors.AddHeaders(response);
            return Task.FromResult(response);
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        /// <summary>Answers CORS preflights for controllers that carry [EnableCors].</summary>
        public static void EnableCors(this HttpConfiguration httpConfiguration)
        {
            httpConfiguration.MessageHandlers.Add(new Cors.CorsPreflightHandler());
        }
    }
}
