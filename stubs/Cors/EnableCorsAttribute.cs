// Stand-in for System.Web.Http.Cors (Microsoft.AspNet.WebApi.Cors, which no registry here serves):
// only the attribute, as an action filter that adds the CORS headers for an allowed origin, and
// config.EnableCors(policy), which makes it the policy of every controller and answers preflights.
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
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
            AddHeaders(actionExecutedContext.Request, response);
        }

        /// <summary>
        /// Adds the headers when the request's Origin is allowed: any for "*", else one of the
        /// comma-separated origins, which is echoed. Answers whether it was allowed.
        /// </summary>
        internal bool AddHeaders(HttpRequestMessage request, HttpResponseMessage response)
        {
            string origin = request.Headers.Contains("Origin") ? request.Headers.GetValues("Origin").First() : null;
            if (origins != "*" && !origins.Split(',').Select(o => o.Trim()).Contains(origin, StringComparer.OrdinalIgnoreCase))
                return false;
            response.Headers.Add("Access-Control-Allow-Origin", origins == "*" ? "*" : origin);
            response.Headers.Add("Access-Control-Allow-Headers", headers);
            response.Headers.Add("Access-Control-Allow-Methods", methods);
            return true;
        }
    }

    internal class CorsPreflightHandler : DelegatingHandler
    {
        private readonly EnableCorsAttribute policy;

        public CorsPreflightHandler(EnableCorsAttribute policy)
        {
            this.policy = policy;
        }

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
                    config.Services.GetHttpControllerSelector().SelectController(request);
                    cors = policy;
                }
                catch (HttpResponseException)
                {
                }
            }
            if (cors == null)
                return base.SendAsync(request, cancellationToken);

            var response = request.CreateResponse(HttpStatusCode.OK);
            if (!cors.AddHeaders(request, response))
                response = request.CreateErrorResponse(HttpStatusCode.BadRequest, "The origin is not allowed.");
            return Task.FromResult(response);
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        /// <summary>The policy of every controller, for its responses and its CORS preflights.</summary>
        public static void EnableCors(this HttpConfiguration httpConfiguration, Cors.EnableCorsAttribute defaultPolicyProvider)
        {
            httpConfiguration.Filters.Add(defaultPolicyProvider);
            httpConfiguration.MessageHandlers.Add(new Cors.CorsPreflightHandler(defaultPolicyProvider));
        }
    }
}
