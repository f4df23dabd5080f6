using AddinExpress.Outlook;

namespace GalsaLia.EmailManager.Common
{
    public static class SecurityManagerExtensions
    {
        /// <summary>
        /// If the callback throws, the warnings stay disabled, because there is no try/finally
        /// here.
        /// </summary>
        public static void DisableWarnings(this SecurityManager securityManager, System.Action callback)
        {
            securityManager.DisableOOMWarnings = true;
            callback.Invoke();
            securityManager.DisableOOMWarnings = false;
        }
    }
}
