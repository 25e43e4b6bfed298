/*
 * Answers GET /api with the route templates of every routed endpoint, each with a leading slash,
 * de-duplicated and sorted so that a client can list the server's routes.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Server.Handlers.Api
{
    [Route("api")]
    public class ApiHomeController : Controller
    {
        private readonly EndpointDataSource _endpointDataSource;

        public ApiHomeController(EndpointDataSource endpointDataSource)
        {
            _endpointDataSource = endpointDataSource;
        }

        [HttpGet]
        [Route("")]
        public string[] Get()
        {
            // OfType skips endpoints without a route pattern, and Distinct merges actions that
            // share one template, such as a GET and a POST on the same route.
            return _endpointDataSource.Endpoints.OfType<RouteEndpoint>()
                .Select(e => "/" + e.RoutePattern.RawText)
                .Distinct()
                .OrderBy(r => r)
                .ToArray();
        }
    }
}
