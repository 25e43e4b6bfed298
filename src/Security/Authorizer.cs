/*
 * Decides from the current request user's authentication state and roles whether an operation is
 * allowed, and AssertAuthorizationAsync turns a refusal into UnauthorizedAccessException, which
 * Program's middleware answers with 403.
 */
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// Grants an operation to a signed-in user holding a role of that name; "Administrator" grants
    /// all but ModifyNotAllowed.
    /// </summary>
    public class Authorizer : IAuthorizer
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public Authorizer(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default)
        {
            var user = _httpContextAccessor.HttpContext?.User;
            // A role named like the enum member grants it, so the role "CreateSetup" grants
            // Operation.CreateSetup. A missing HttpContext or an unauthenticated user always gives
            // false.
            return Task.FromResult(user?.Identity?.IsAuthenticated == true
                && (user.IsInRole(operation.ToString()) || operation != Operation.ModifyNotAllowed && user.IsInRole("Administrator")));
        }

        public async Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default)
        {
            if (!await IsAuthorizedAsync(operation, cancellationToken))
                throw new UnauthorizedAccessException($"{operation} is not allowed.");
        }
    }
}
