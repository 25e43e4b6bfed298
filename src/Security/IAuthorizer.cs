namespace Oblatix.ManicTime.Server.Security
{
    public interface IAuthorizer
    {
        Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken = default);

        /// <summary>
        /// Throws UnauthorizedAccessException when the operation is not granted.
        /// </summary>
        Task AssertAuthorizationAsync(Operation operation, CancellationToken cancellationToken = default);
    }
}
