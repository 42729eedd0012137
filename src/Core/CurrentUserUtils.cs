/*
 * Reports whether the process runs as a guest, by either the identity's own guest flag or
 * membership in the built-in Guests group.
 */
using System.Security.Principal;

namespace Torritix.Core
{
    public static class CurrentUserUtils
    {
        public static bool CurrentUserIsGuest()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return identity.IsGuest || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Guest);
            }
        }
    }
}
