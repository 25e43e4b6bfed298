using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Users
{
    public static class UserTypes
    {
        public const string ManicTime = "ManicTime";
    }

    public static class AuthenticationTypes
    {
        /// <summary>
        /// Same text as UserTypes.ManicTime, but a separate constant.
        /// </summary>
        public const string ManicTime = "ManicTime";
    }

    public static class UserTypeAndKey
    {
        /// <summary>
        /// For example, "ManicTime" and "abc" give "ManicTime:abc".
        /// </summary>
        public static string Format(string userType, string userKey) => $"{userType}:{userKey}";
    }

    public record GetOrCreateUserResult(ServerUser User, bool IsNew = false)
    {
        /// <summary>
        /// A second name for User.
        /// </summary>
        public ServerUser ServerUser => User;
    }

    public class UserNotFoundException : NotFoundException
    {
        public UserNotFoundException() : base("User not found.")
        {
        }
    }
}
