using AddinExpress.Outlook;

namespace GalsaLia.EmailManager.Common
{
    public static class SecurityManagerExtensions
    {
        /// <summary>
        /// The warnings are enabled again even if the callback throws.
        /// </summary>
        public static void DisableWarnings(this SecurityManager securityManager, System.Action callback)
        {
            securityManager.DisableOOMWarnings = true;
            try
            {
                callback.Invoke();
            }
            finally
            {
                securityManager.DisableOOMWarnings = false;
            }
        }
    }
}
