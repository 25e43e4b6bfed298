/*
 * Operations checked by Authorizer, where a member's name is also the name of the role that grants
 * it.
 */
namespace Oblatix.ManicTime.Server.Security
{
    public enum Operation
    {
        EditSettings,
        EditScreenshotsSettings,
        CreateSetup,
        ModifyNotAllowed
    }
}
