/*
 * Holds the two role name constants, each equal to its own identifier, and an array of both.
 */
namespace RadZen.Identity.Core
{
    public class DefaultUserRoles
    {
        public const string Administrator = nameof(Administrator);

        public const string Operator = nameof(Operator);

        public static string[] AllRoles = new string[]{Administrator, Operator};
    }
}
