/*
 * Exposes a single flag telling whether multitenancy is switched on.
 */
namespace Oblatix.ManicTime.Shared.Multitenancy
{
    public interface IMultitenancySettings
    {
        bool Enabled { get; }
    }
}
