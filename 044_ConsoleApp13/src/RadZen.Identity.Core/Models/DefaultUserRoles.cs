/*
 * Defines the two built-in role names as string constants, and an array that lists both,
 * Administrator first.
 */
namespace RadZen.Identity.Core
{

    public class DefaultUserRoles
    {
        public const string Administrator = "Administrator";
        public const string Operator = "Operator";


        public static string[] AllRoles = new string[]
        {
            Administrator, Operator
        };
    }
}
