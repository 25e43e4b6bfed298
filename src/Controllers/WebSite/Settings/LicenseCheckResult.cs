/*
 * An immutable result of a licence check that holds either an error message or a free-upgrade date
 * and a seat quantity.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    public class LicenseCheckResult
    {
        /// <summary>
        /// Because every property is get-only, these two shared instances can be handed to any
        /// caller.
        /// </summary>
        public static readonly LicenseCheckResult Null = new(null, null, null);
        public static readonly LicenseCheckResult InvalidLicenseKey = new("Invalid license key.", null, null);

        public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        public string ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }
    }
}
