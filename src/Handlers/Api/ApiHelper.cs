using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Handlers.Api
{
    public static class ApiHelper
    {
        /// <summary>
        /// An API client asks for JSON in its Accept header; a browser asks for HTML.
        /// </summary>
        public static bool IsApiRequest(HttpRequest request)
        {
            return request.GetTypedHeaders().Accept.Any(a => a.MediaType.Value?.Contains("json", StringComparison.OrdinalIgnoreCase) == true);
        }
    }
}
