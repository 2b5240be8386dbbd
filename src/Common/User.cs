/*
 * Checks whether the current Windows identity is in the built-in Administrators role, through a
 * WindowsPrincipal.
 */
using System.Security.Principal;

namespace BrilaLix.hyperDroid.Common
{
    public static class User
    {
        public static bool IsAdministrator()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
