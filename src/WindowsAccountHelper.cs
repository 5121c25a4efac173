using System.Security.Principal;

namespace Evritra.Voice.Addin
{
    internal class WindowsAccountHelper
    {
        /// <summary>
        /// Check if current process is run as administrator
        /// </summary>
        /// <returns></returns>
        public static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // Besides the built-in Administrators role, 0x200 is also checked as a role RID.
                return principal.IsInRole(WindowsBuiltInRole.Administrator) || principal.IsInRole(0x200);
            }
        }

        /// <summary>
        /// Check if current process is run as SYSTEM
        /// </summary>
        /// <returns></returns>
        public static bool IsSystem()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return identity.IsSystem;
            }
        }
    }
}
