/*
 * Rewrites a request for the site root to /api when IsApiRequest returns true for it, then passes
 * every request, changed or not, on to the next middleware.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using static Oblatix.ManicTime.Server.Handlers.Api.ApiHelper;

namespace Oblatix.ManicTime.Server
{
    public class ApiHomeMiddleware
    {
        private readonly RequestDelegate _next;

        public ApiHomeMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public Task Invoke(HttpContext context)
        {
            // A null or empty path and a bare slash both count as the root, and any other path is
            // left unchanged.
            if (string.IsNullOrEmpty(context.Request.Path) || context.Request.Path == "/")
                if (IsApiRequest(context.Request))
                    context.Request.Path = "/api";
            return _next.Invoke(context);
        }
    }
}
